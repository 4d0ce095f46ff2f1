namespace InovarMais.Core.Shared
{
    /// <summary>The school's applications; each keeps its own settings.</summary>
    public enum AppItem
    {
        Suporte = 1,
        Alunos = 2,
        Inovar_Alunos = 3,
        INOVAR_EB = 4
    }
}
