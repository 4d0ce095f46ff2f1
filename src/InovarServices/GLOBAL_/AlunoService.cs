namespace InovarServices.GLOBAL_
{
    public static class AlunoService
    {
        /// <summary>The state of a student's enrolment, as the listings show it.</summary>
        public static class Estado
        {
            public const int Inserida = 1;
            public const int Partilhada = 2;
            public const int Terminada = 3;
            public const int Cancelada = 4;
        }
    }
}
