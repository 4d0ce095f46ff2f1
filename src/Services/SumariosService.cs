/*
 * Static helpers over the activity summary tables. They count a student's absences per activity
 * and type, rewrite the absences recorded in a summary, renumber an activity's summaries by date
 * and start time, delete a summary with its signatures and absences, and list summaries filtered
 * by date, activity and signing teacher. Methods that take an IDbConnection run on the caller's
 * connection, and the others open their own through DBFactory or the static SqlList. Delete calls
 * GravaNumeracaoSumarios inside its transaction, after the rows are gone, and GetFromDB calls
 * HashAssinaturasBySumario to filter by teacher.
 */
using galnevex.Services.Responses;
using galnevex.Services.AtividadesExtra.Models;
using InovarDal.IdentOrmModel;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static InovarDal.IdentDataConnection;
using AtividadeExtraSumario = InovarDal.IdentOrmModel.AtividadeExtraSumario;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>
    /// The lesson summaries of the activities, their teachers' signatures and the students'
    /// absences recorded in them.
    /// </summary>
    public class SumariosService
    {
        /// <summary>Absences of one type in one activity.</summary>
        public class TotalFaltasTipo
        {
            public int IdAtividade { get; set; }
            public int IdTipoFalta { get; set; }
            public int Total { get; set; }
        }

        /// <summary>A student's absences in the school year's activities, counted userIp activity and type.</summary>
        public static List<TotalFaltasTipo> GetFaltas(int anoLetivo, int idAluno)
        {
            // The join to AtividadeExtra serves only to filter by school year. The query yields
            // one row per absence and selects only the activity and the type, so Total comes back
            // as 0. Absences marked deleted (type 99) are included and count as a type of their
            // own.
            var sql = new JoinSqlBuilder<AtividadeExtraAlunoFalta, AtividadeExtraSumario>()
                .Join<AtividadeExtraAlunoFalta, AtividadeExtraSumario>(f => f.IdSumario, s => s.Id)
                .Join<AtividadeExtraSumario, InovarDal.IdentOrmModel.AtividadeExtra>(s => s.IdAtividade, a => a.Id)
                .Select<AtividadeExtraSumario>(s => s.IdAtividade)
                .Select<AtividadeExtraAlunoFalta>(f => f.IdTipoFalta)
                .Where<AtividadeExtraAlunoFalta>(f => f.IdAluno == idAluno)
                .And<InovarDal.IdentOrmModel.AtividadeExtra>(a => a.AnoLetivo == anoLetivo).ToSql();
            // The counting is done in memory: rows are grouped by activity and type, and each
            // group's size becomes Total. For example, rows (5,1), (5,1) and (5,4) give (5,1,2)
            // and (5,4,1).
            return SqlList<TotalFaltasTipo>(sql).GroupBy(x => Tuple.Create(x.IdAtividade, x.IdTipoFalta))
                .Select(g => new TotalFaltasTipo { IdAtividade = g.Key.Item1, IdTipoFalta = g.Key.Item2, Total = g.Count() }).ToList();
        }

        /// <summary>
        /// Writes the listed absences of each student in the summary: a new one (Id 0) is added to
        /// it, a known one gets its type and reason; the student's other absences in the summary
        /// are marked deleted (type 99).
        /// </summary>
        public static Result SaveSumarioFaltas(IDbConnection db, int idSumario, List<AlunoFaltas> faltas, string user)
        {
            // Any exception becomes an error Result carrying its message. No transaction is opened
            // here, so writes made before the failure stay unless the caller holds a transaction
            // on db.
            try
            {
                foreach (var aluno in faltas)
                {
                    // A null list is treated as empty, so every stored absence of that student in
                    // the summary gets marked type 99.
                    var lista = aluno.Faltas ?? new List<Falta>();
                    // Only positive ids are kept, because new absences (Id 0) have no row yet to
                    // exclude from the marking step below.
                    var ids = lista.Select(x => x.Id).Where(x => x > 0).ToList();
                    // Stored absences of the student in this summary that are not listed get type
                    // 99 and lose their reason. They are marked, not removed. Listed ids are
                    // excluded, so they are left for the loop below to write.
                    db.UpdateOnly(new AtividadeExtraAlunoFalta { IdTipoFalta = (int)ETipoFalta.Anulada, IdMotivoJustificacao = null, ModifiedBy = user, ModifiedOn = DateTime.Now },
                        x => new { x.IdTipoFalta, x.IdMotivoJustificacao, x.ModifiedBy, x.ModifiedOn },
                        x => x.IdSumario == idSumario && x.IdAluno == aluno.IdAluno && !Sql.In(x.Id, ids));
                    foreach (var falta in lista)
                    {
                        // A reason of zero or less, or a null one, is stored as null.
                        var motivo = falta.IdMotivoJustificacao > 0 ? falta.IdMotivoJustificacao : null;
                        if (falta.Id > 0)
                            db.UpdateOnly(new AtividadeExtraAlunoFalta { IdTipoFalta = falta.IdTipoFalta, IdMotivoJustificacao = motivo, ModifiedBy = user, ModifiedOn = DateTime.Now },
                                x => new { x.IdTipoFalta, x.IdMotivoJustificacao, x.ModifiedBy, x.ModifiedOn }, x => x.Id == falta.Id);
                        else
                            db.Insert(new AtividadeExtraAlunoFalta { IdSumario = idSumario, IdAluno = aluno.IdAluno, IdTipoFalta = falta.IdTipoFalta, IdMotivoJustificacao = motivo }, user);
                    }
                }
                return Result.FromOk("Faltas gravadas.");
            }
            catch (Exception ex)
            {
                return Result.FromError(ex.Message);
            }
        }

        /// <summary>Numbers the activity's summaries 1, 2, ... in the order of their date and start.</summary>
        public static void GravaNumeracaoSumarios(IDbConnection db, int idAtividade, string user, string ip)
        {
            var userIp = GetUser(user, ip);
            // Sorting happens in memory after fetching. Summaries with the same date and start
            // keep the order in which they were fetched, because OrderBy is stable.
            var sumarios = db.SelectParam<AtividadeExtraSumario>(x => x.IdAtividade == idAtividade).OrderBy(x => x.Data).ThenBy(x => x.HoraInicio).ToList();
            for (int i = 0; i < sumarios.Count; i++)
            {
                // Only summaries whose number changes are written. For example, if number 2 of 1,
                // 2, 3 was deleted, the first keeps 1 and the former 3 is rewritten as 2.
                if (sumarios[i].Numero == i + 1) continue;
                db.UpdateOnly(new AtividadeExtraSumario { Numero = i + 1, ModifiedBy = userIp, ModifiedOn = DateTime.Now },
                    x => new { x.Numero, x.ModifiedBy, x.ModifiedOn }, x => x.Id == sumarios[i].Id);
            }
        }

        /// <summary>Deletes a summary with its signatures and absences, and renumbers the activity's others.</summary>
        public static Result Delete(int idSumario, string user, string ip)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                // The summary is read first because its activity is needed for renumbering. A
                // missing id returns an error before any transaction opens.
                var sumario = db.GetById<AtividadeExtraSumario>(idSumario);
                if (sumario == null) return Result.FromError("Sumário não encontrado.");
                using (var trans = db.BeginTransaction())
                {
                    // The deletes and the renumbering all run on db inside one transaction. If
                    // anything throws before Commit, disposing the transaction rolls it back and
                    // the exception propagates, because this method has no catch.
                    db.DeleteById<AtividadeExtraSumario>(idSumario);
                    db.Delete<AtividadeExtraSumarioProfessor>(x => x.IdSumario == idSumario);
                    db.Delete<AtividadeExtraAlunoFalta>(x => x.IdSumario == idSumario);
                    GravaNumeracaoSumarios(db, sumario.IdAtividade, user, ip);
                    trans.Commit();
                }
                return Result.FromOk("Sumário eliminado.");
            }
        }

        /// <summary>Every summary of the activity.</summary>
        public static Result<List<AtividadeExtraSumario>> GetByAtividade(int idAtividade)
        {
            // Taking the range from MinValue to MaxValue with no teacher gives every summary of
            // the activity.
            using (var db = DBFactory.OpenDbConnection())
                return Result<List<AtividadeExtraSumario>>.FromOk(GetFromDB(db, idAtividade, null, DateTime.MinValue, DateTime.MaxValue));
        }

        /// <summary>
        /// The summaries dated from inicio to fim, of one activity and/or signed userIp one teacher
        /// when these are given.
        /// </summary>
        public static List<AtividadeExtraSumario> GetFromDB(IDbConnection db, int? idAtividade, int? idProfessor, DateTime inicio, DateTime fim)
        {
            // Both date bounds are inclusive.
            var sql = db.CreateExpression<AtividadeExtraSumario>().Select().Where(x => x.Data >= inicio && x.Data <= fim);
            if (idAtividade.HasValue) sql.And(x => x.IdAtividade == idAtividade.Value);
            var sumarios = db.SqlList<AtividadeExtraSumario>(sql.ToSelectStatement());
            if (!idProfessor.HasValue) return sumarios;
            var assinados = HashAssinaturasBySumario(sumarios.Select(x => x.Id).ToList());
            // A summary with no signature is missing from the dictionary, so it is dropped
            // whenever a teacher is given.
            return sumarios.Where(x => assinados.ContainsKey(x.Id) && assinados[x.Id].Contains(idProfessor.Value)).ToList();
        }

        /// <summary>Summary id to the ids of the teachers who signed it.</summary>
        public static Dictionary<int, List<int>> HashAssinaturasBySumario(List<int> idsSumarios)
        {
            // An empty list returns an empty dictionary without a query, so no empty IN clause is
            // ever sent.
            if (!idsSumarios.Any()) return new Dictionary<int, List<int>>();
            // The teacher ids are grouped per summary as they come, so a teacher with two
            // signature rows on one summary appears twice in its list.
            return DBFactory.SelectParam<AtividadeExtraSumarioProfessor>(x => Sql.In(x.IdSumario, idsSumarios))
                .GroupBy(x => x.IdSumario).ToDictionary(x => x.Key, x => x.Select(z => z.IdProfessor).ToList());
        }

        public static string GetUser(string user, string ip)
        {
            return InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250);
        }
    }
}
