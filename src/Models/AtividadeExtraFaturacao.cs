/*
 * Models the billing link between a student and an activity through a billing plan id, with
 * optional start and end dates. It also has a flat evaluation row that joins an evaluation moment,
 * its synthesis and grade with the activity enrollment; only its start date is required.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Services.AtividadesExtra.Models
{
    #region Faturação
    public class AtividadeExtraFaturacao
    {
        public int IdAtividade { get; set; }
        public string NomeAtividade { get; set; }
        public int IdPlanoFaturacao { get; set; }
        public int IdAluno { get; set; }
        public int Processo { get; set; }
        public string NomeAluno { get; set; }
        public DateTime? DataInicio { get; set; }
        /// <summary>
        /// Both dates are nullable, so a billing link can have no start or end.
        /// </summary>
        public DateTime? Datafim { get; set; }
    }

    #endregion

    public class AtividadesExtraAvaliacaoHelper
    {
        public string Nome { get; set; }
        public int IdMomento { get; set; }
        public string Sintese { get; set; }
        public DateTime DataInicio { get; set; }
        /// <summary>
        /// Only the end date is optional here, while DataInicio must hold a value.
        /// </summary>
        public DateTime? DataFim { get; set; }
        public int IdAtividade { get; set; }
        public int IdAtividadeAluno { get; set; }
        public int Tipo { get; set; }
        public string Nota { get; set; }
        public string NotaDescricao { get; set; }
    }
}
