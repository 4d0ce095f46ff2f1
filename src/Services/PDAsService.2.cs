/*
 * For one student's enrolment in an extra activity, works out the planned lessons, given lessons,
 * absences by kind and attended lessons within an assessment period. The list overload takes a
 * school year's periods from MomentosAvaliacaoHelper and calls the period overload for each one.
 * That overload unpacks the period and the enrolment into the scalar overload, which does the
 * counting.
 */
using galnevex.Services.AtividadesExtra.Models;
using InovarDal.IdentOrmModel;
using InovarServices.Semestres;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    public partial class PDAsService
    {
        /// <summary>
        /// Total de aulas previstas, dadas e faltas em um determinado período
        /// </summary>
        public static PDAsFaltasAlunoMomento GetByAluno(IDbConnection db, OrganizacaoPeriodo periodo, int anoLetivo, AtividadeExtraAluno registoAluno, int idAtividade)
        {
            // Both the enrolment record's Id and its student's IdAluno are passed; the enrolment
            // dates may be null.
            return GetByAluno
                (
                db,
                anoLetivo,
                periodo.Id,
                periodo.Inicio,
                periodo.Fim,
                registoAluno.IdAluno,
                idAtividade,
                registoAluno.Id,
                registoAluno.DataInicio,
                registoAluno.DataFim
                );
        }

        public static PDAsFaltasAlunoMomento GetByAluno(IDbConnection db, int anoLetivo, int periodo/*mementoAvaliacao ou periodoAula*/, DateTime inicioPeriodo, DateTime fimPeriodo, int idAluno, int idAtividade, int idAtividadeAluno, DateTime? inicioAtividadeAluno, DateTime? fimAtividadeAluno)
        {
            string expr;
            // A null enrolment start makes the comparison false, so the period start is used;
            // otherwise the later of the two starts wins.
            DateTime dataInicio = inicioPeriodo < inicioAtividadeAluno ? inicioAtividadeAluno.Value : inicioPeriodo;
            dataInicio = dataInicio.Date;
            DateTime dataFim = fimAtividadeAluno.HasValue && fimAtividadeAluno.Value < fimPeriodo ? fimAtividadeAluno.Value : fimPeriodo;
            // The end is the earlier of enrolment end and period end, moved to the next midnight
            // as an exclusive bound; 14 March 10:00 becomes 15 March 00:00.
            dataFim = dataFim.AddDays(1);
            dataFim = dataFim.Date;

            // Planned lessons are distinct start times of schedule slots lying inside the window.
            expr = db.CreateExpression<AtividadeExtraHorario>().Select(x => "COUNT(DISTINCT Inicio)").Where(y => y.IdAtividade == idAtividade && y.Inicio >= dataInicio && y.Fim <= dataFim).GroupBy(z => z.IdAtividade).ToSelectStatement();

            int previstas = db.Scalar<int>(expr);
            int dadas = (int)db.Count<AtividadeExtraSumario>(x => x.IdAtividade == idAtividade && x.Data >= dataInicio && x.Data < dataFim);

            // The absence lookup gets the last included day rather than the exclusive bound.
            TotaisFaltas faltas = GetFaltasAlunoAtividade(db, idAluno, idAtividade, dataInicio, dataFim.AddDays(-1));

            int totalFaltas = faltas.FI + faltas.FJ + faltas.FD;

            // For example, 20 given lessons with 2 FI, 1 FJ and 0 FD give 17 attended.
            int assistidas = dadas - totalFaltas;
            return new PDAsFaltasAlunoMomento
            {
                Periodo = periodo,
                IdRegistoAluno = idAtividadeAluno,
                Previstas = previstas,
                Dadas = dadas,
                Assistidas = assistidas,
                FI = faltas.FI,
                FJ = faltas.FJ,
                FD = faltas.FD
            };
        }

        public static List<PDAsFaltasAlunoMomento> GetByAluno(IDbConnection db, int anoLetivo, AtividadeExtraAluno registoAluno, int idAtividade)
        {
            var retorno = new List<PDAsFaltasAlunoMomento>();

            // One result is added per period, in the order the helper returns them.
            var periodos = MomentosAvaliacaoHelper.GetMomentosOuPeriodosByAnoLetivo(anoLetivo);

            foreach (var periodo in periodos)
            {
                retorno.Add(GetByAluno(db, periodo, anoLetivo, registoAluno, idAtividade));
            }

            return retorno;
        }

        public class TotaisFaltas
        {
            public int FI { get; set; }
            public int FJ { get; set; }
            public int FD { get; set; }
        }
    }
}
