/*
 * Works out, for one student in an extracurricular activity and one assessment period, how many
 * classes were scheduled, held and attended, and how many absences of each of three types were
 * recorded, counting only the dates the student was enrolled. The per-period method narrows the
 * date window, counts distinct schedule slots and class summaries in it, and gets absence totals
 * from GetFaltasAlunoAtividade. Attended classes are derived by subtracting those absences from
 * the classes held. The per-year overload repeats this for every period of the school year.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ServiceStack.OrmLite;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class PDAsService
    {
        #region Faltas

        /// <summary>
        /// Absence counts per type, filled from the three type values that GetFaltasAlunoAtividade
        /// filters on.
        /// </summary>
        public class TotaisFaltas
        {
            public int FI { get; set; }
            public int FJ { get; set; }
            public int FD { get; set; }
        }


        public static Models.PDAsFaltasAlunoMomento GetByAluno(IDbConnection db, InovarDal.IdentOrmModel.OrganizacaoPeriodo periodo, int anoLetivo, InovarDal.IdentOrmModel.AtividadeExtraAluno registoAluno, int idAtividade)
        {
            // Unpacks the period bounds and the enrollment record so the main overload works from
            // plain values.
            return GetByAluno(db, anoLetivo, periodo.Id, periodo.Inicio, periodo.Fim, registoAluno.IdAluno, idAtividade, registoAluno.Id, registoAluno.DataInicio, registoAluno.DataFim);
        }

        public static Models.PDAsFaltasAlunoMomento GetByAluno(IDbConnection db, int anoLetivo, int periodo, DateTime inicioPeriodo, DateTime fimPeriodo, int idAluno, int idAtividade, int idAtividadeAluno, DateTime? inicioAtividadeAluno, DateTime? fimAtividadeAluno)
        {

            // Takes the later of period start and enrollment start, e.g. period from 15 Sep and
            // enrollment from 1 Oct gives 1 Oct; a null enrollment start makes the comparison
            // false, so the period start is used.
            var dataInicio = (inicioPeriodo < inicioAtividadeAluno ? inicioAtividadeAluno : inicioPeriodo).Value.Date;
            // Takes the earlier of period end and enrollment end (the period end when there is no
            // enrollment end), moved to the following midnight, so the schedule rows of the whole
            // last day end by it and the summaries dated that day are before it.
            var dataFim = (fimAtividadeAluno.HasValue && fimAtividadeAluno.Value < fimPeriodo ? fimAtividadeAluno.Value : fimPeriodo).AddDays(1).Date;

            // Distinct start times are counted, so two schedule rows sharing one start count as
            // one scheduled class.
            var sqlPrevistos = db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraHorario>()
                .Select(x => "COUNT(DISTINCT Inicio)")
                .Where(y => y.IdAtividade == idAtividade && y.Inicio >= dataInicio && y.Fim <= dataFim)
                .GroupBy(z => z.IdAtividade)
                .ToSelectStatement();
            var aulasPrevistas = db.Scalar<int>(sqlPrevistos);

            // Classes held are counted as class summaries recorded for the activity in the window;
            // the count comes back as long and is cast to int.
            var numRealizadas = (int)db.Count<InovarDal.IdentOrmModel.AtividadeExtraSumario>(x =>
                x.IdAtividade == idAtividade
                && x.Data >= dataInicio
                 && x.Data < dataFim
                );

            // GetFaltasAlunoAtividade takes the last day itself as its inclusive end.
            var totaisFaltas = GetFaltasAlunoAtividade(db: db, idAluno: idAluno, idAtividade: idAtividade, dataInicio: dataInicio, dataFim: dataFim.AddDays(-1));

            var totalFaltas = totaisFaltas.FI + totaisFaltas.FJ + totaisFaltas.FD;
            // Every absence is taken off the classes held, e.g. 10 held with FI 2, FJ 1, FD 0
            // gives 7 attended.
            var numAssistidas = numRealizadas - totalFaltas;

            return new Models.PDAsFaltasAlunoMomento
            {
                Periodo = periodo,
                IdRegistoAluno = idAtividadeAluno,
                Previstas = aulasPrevistas,
                Dadas = numRealizadas,
                Assistidas = numAssistidas,

                FI = totaisFaltas.FI,
                FJ = totaisFaltas.FJ,
                FD = totaisFaltas.FD
            };
        }
        public static List<Models.PDAsFaltasAlunoMomento> GetByAluno(IDbConnection db, int anoLetivo, InovarDal.IdentOrmModel.AtividadeExtraAluno registoAluno, int idAtividade)
        {
            var result = new List<Models.PDAsFaltasAlunoMomento>();
            // Results follow the order of the periods returned for the school year, one entry per
            // period.
            var periodos = InovarServices.Semestres.MomentosAvaliacaoHelper.GetMomentosOuPeriodosByAnoLetivo(anoLetivo);

            foreach (var periodo in periodos)
            {
                result.Add(GetByAluno(db, periodo, anoLetivo, registoAluno, idAtividade));
            }

            return result;

        }

        public static TotaisFaltas GetFaltasAlunoAtividade(IDbConnection db, int idAluno, int idAtividade, DateTime dataInicio, DateTime dataFim)
        {
            var idsTiposFaltas = new[] { (int)ETipoFalta.Injustificada, (int)ETipoFalta.Justificada, (int)ETipoFalta.Disciplinar };

            // Absences carry no date or activity of their own here, so they are joined to their
            // class summary to filter by activity and date range.
            var faltasSql = new JoinSqlBuilder<InovarDal.IdentOrmModel.AtividadeExtraAlunoFalta, InovarDal.IdentOrmModel.AtividadeExtraSumario>()
                .Join<InovarDal.IdentOrmModel.AtividadeExtraAlunoFalta, InovarDal.IdentOrmModel.AtividadeExtraSumario>(
                    f => f.IdSumario,
                    s => s.Id)
                .SelectAll<InovarDal.IdentOrmModel.AtividadeExtraAlunoFalta>()
                .Where<InovarDal.IdentOrmModel.AtividadeExtraAlunoFalta>(
                    f => f.IdAluno == idAluno && Sql.In(f.IdTipoFalta, idsTiposFaltas))
                .And<InovarDal.IdentOrmModel.AtividadeExtraSumario>(s =>
                    s.IdAtividade == idAtividade
                    && s.Data >= dataInicio
                    && s.Data <= dataFim);
            var registosFaltas = db.SqlList<InovarDal.IdentOrmModel.AtividadeExtraAlunoFalta>(faltasSql.ToSql());

            // Types are counted in memory over the fetched rows.
            var fi = registosFaltas.Count(f => f.IdTipoFalta == (int)ETipoFalta.Injustificada);
            var fj = registosFaltas.Count(f => f.IdTipoFalta == (int)ETipoFalta.Justificada);
            var fd = registosFaltas.Count(f => f.IdTipoFalta == (int)ETipoFalta.Disciplinar);

            return new TotaisFaltas { FI = fi, FJ = fj, FD = fd };
        }

        #endregion
    }
}
