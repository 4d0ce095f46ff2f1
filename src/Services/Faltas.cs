using System;
using System.Collections.Generic;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class AtividadeExtraAssiduidade
    {
        public int IdAtividade { get; set; }
        public DateTime Data { get; set; }
        public string NomeAtividade { get; set; }
        public int FI { get; set; }
        public int FJ { get; set; }
        public int FM { get; set; }
        public int FD { get; set; }
        public int FP { get; set; }
        public int TPC { get; set; }
        public List<FaltaAtivExtra> Faltas { get; set; }
    }

    public class TotalFaltas
    {
        public int Total { get; set; }
        public int TotalFI { get; set; }
    }

    public class FaltaAtivExtra
    {
        public DateTime Data { get; set; }
        public string DiaSemana { get; set; }
        public string Atividade { get; set; }
        public int IdAtividade { get; set; }
        public string Hora { get; set; }
        public int IdTipoFalta { get; set; }
        public string Tipo { get; set; }
        public int IdAtividadeProf { get; set; }
    }

    public class FaltaAtivExtraRelatorio
    {
        public string Data { get; set; }
        public string Disciplina { get; set; }
        public int Faltas { get; set; }
        public string Hora { get; set; }
    }
}
