/*
 * Reads and updates extracurricular-activity absences for one student through OrmLite joins of
 * absence rows, lesson summaries and activities. The read methods build per-activity totals by
 * absence type, detail rows with a time range, or entries grouped by session for justification.
 * JustificaFalta changes one absence to type 4 and records who made the change and when.
 * DeleteFaltas sets type 99 instead of removing rows, and GetFaltasJustificar leaves type 99 rows
 * out. The public SaveFaltasJustificar removes entries flagged MarcadaApagar and passes the rest
 * to SumariosService through a private overload that opens its own connection.
 */
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions.Collections;
using galnevex.Services.Responses;
using galnevex.Services.AtividadesExtra.Models;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static InovarDal.IdentDataConnection;
using AtividadeExtra = InovarDal.IdentOrmModel.AtividadeExtra;
using AtividadeExtraSumario = InovarDal.IdentOrmModel.AtividadeExtraSumario;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class FaltasService
    {
        public static List<AtividadeExtraFaltas> GetFaltasMenuInicial(int anoLetivo, int idAluno)
        {
            using var db = DBFactory.OpenDbConnection();
            var atividadesAluno = AlunosService.GetMatriculasAluno(db, idAluno, anoLetivo);

            var ret = new List<AtividadeExtraFaltas>();

            if (!atividadesAluno.Any()) return ret;

            // Distinct ids keep the IN list short when a student has several enrollment rows for
            // the same activity.
            var idsAtividades = atividadesAluno.Select(x => x.IdAtividade).Distinct().ToList();

            // Builds an id-to-name map so the loop below can find each name without querying
            // again.
            var atividades = Select<AtividadeExtra>(x => Sql.In(x.Id, idsAtividades))
                .ToDictionary(x => x.Id, x => x.Nome);

            // The lookup groups the year's absence totals by activity, so each enrollment reads
            // only its own rows.
            var faltas = SumariosService.GetFaltas(anoLetivo, idAluno).ToLookup(x => x.IdAtividade);

            foreach (var matricula in atividadesAluno.ToList())
            {
                var idAtividade = matricula.IdAtividade;
                // If an activity id has no matching AtividadeExtra row, the entry still appears,
                // with an empty name.
                var nome = atividades.ContainsKey(idAtividade) ? atividades[idAtividade] : "";

                // An ILookup returns an empty sequence for a missing key, so an activity with no
                // absences gets zero in every total.
                var faltasAtividade = faltas[idAtividade];

                // Each property adds up the Total of one IdTipoFalta value. For example, rows of
                // type 1 with totals 2 and 3 give FI = 5. Type 4 is the value JustificaFalta
                // writes, so justified absences are counted in FJ.
                var faltasAtividadeGeral = new AtividadeExtraFaltas
                {
                    IdAtividade = idAtividade,
                    NomeAtividade = nome,
                    IdAluno = idAluno,
                    AnoLetivo = anoLetivo,
                    FI = faltasAtividade.Where(x => x.IdTipoFalta == (int)ETipoFalta.Injustificada).Sum(x => x.Total),
                    FJ = faltasAtividade.Where(x => x.IdTipoFalta == (int)ETipoFalta.Justificada).Sum(x => x.Total),
                    FM = faltasAtividade.Where(x => x.IdTipoFalta == (int)ETipoFalta.Material).Sum(x => x.Total),
                    FD = faltasAtividade.Where(x => x.IdTipoFalta == (int)ETipoFalta.Disciplinar).Sum(x => x.Total),
                    FP = faltasAtividade.Where(x => x.IdTipoFalta == (int)ETipoFalta.Pontualidade).Sum(x => x.Total),
                    TPC = faltasAtividade.Where(x => x.IdTipoFalta == (int)ETipoFalta.TPC).Sum(x => x.Total)
                };

                ret.Add(faltasAtividadeGeral);
            }

            return ret;
        }

        public static List<AtividadeExtraFaltaDetalhe> GetDetalhesFaltas(int idAluno, int idAtividade)
        {
            // Passing null for the year and both dates turns off those filters, so only the
            // student and the activity restrict the result.
            return GetDetalhesFaltas(idAluno, null, idAtividade, null, null);
        }

        internal static List<AtividadeExtraFaltaDetalhe> GetDetalhesFaltas(int idAluno, int? anoLetivo, int? idAtividade = null, DateTime? inicio = null, DateTime? fim = null)
        {
            var query =
                new JoinSqlBuilder<AtividadeExtraAlunoFalta, AtividadeExtraSumario>()
                .Join<AtividadeExtraAlunoFalta, AtividadeExtraSumario>(f => f.IdSumario, s => s.Id)
                .Join<AtividadeExtraSumario, AtividadeExtra>(f => f.IdAtividade, s => s.Id)
                .SelectAll<AtividadeExtraAlunoFalta>()
                .SelectAll<AtividadeExtraSumario>()
                .Where<AtividadeExtraAlunoFalta>(x => x.IdAluno == idAluno);

            // A filter is added only for a positive id or year, or a date later than
            // DateTime.MinValue. Null, zero and default values leave that criterion out.
            if (idAtividade.HasValue && idAtividade.Value > 0)
                query.And<AtividadeExtraSumario>(x => x.IdAtividade == idAtividade);

            if (anoLetivo.HasValue && anoLetivo.Value > 0)
                query.And<AtividadeExtra>(x => x.AnoLetivo == anoLetivo);

            if (inicio.HasValue && inicio.Value > DateTime.MinValue)
                query.And<AtividadeExtraSumario>(x => x.Data >= inicio.Value);
            if (fim.HasValue && fim.Value > DateTime.MinValue)
                query.And<AtividadeExtraSumario>(x => x.Data <= fim.Value);

            // OrmLite maps the returned columns to Helper properties by name.
            var faltas = SqlList<Helper>(query.ToSql());

            return faltas.Select(x => new AtividadeExtraFaltaDetalhe
            {
                IdTipoFalta = x.IdTipoFalta,
                Data = x.Data,
                Tempo = string.Format("{0} - {1}", x.HoraInicio, x.HoraFim),
                IdProfessor = x.IdProfessor,
                IdAtividade = x.IdAtividade
            }).ToList();
        }


        public static List<AtividadeExtraFaltaJustificar> GetFaltasJustificar(int idAluno, int anoLetivo)
        {
            var retorno = new List<AtividadeExtraFaltaJustificar>();
            using (var dc = DBFactory.OpenDbConnection())
            {
                var query = new JoinSqlBuilder<AtividadeExtraAlunoFalta, AtividadeExtraSumario>()
                .Join<AtividadeExtraAlunoFalta, AtividadeExtraSumario>(f => f.IdSumario, s => s.Id)
                .Join<AtividadeExtraSumario, AtividadeExtra>(s => s.IdAtividade, a => a.Id)
                .Select<AtividadeExtraAlunoFalta>(x => new { x.Id, x.IdAluno, x.IdMotivoJustificacao, x.IdSumario, x.IdTipoFalta })
                .Select<AtividadeExtraSumario>(x => new { IdSumario = x.Id, x.IdAtividade, x.HoraInicio, x.Data })
                .Select<AtividadeExtra>(x => x.AnoLetivo)
                .Where<AtividadeExtraAlunoFalta>(x => x.IdAluno == idAluno && x.IdTipoFalta != (int)ETipoFalta.Anulada)
                .And<AtividadeExtra>(x => x.AnoLetivo == anoLetivo).ToSql();

                var faltas = SqlList<HelperFaltasJustificar>(query);

                // The dictionary is built from the same list as the loop, so every summary in the
                // loop is a key in it.
                var groupedDataDictionary = faltas.GroupBy(x => x.IdSumario).ToDictionary(x => x.Key, z => z.ToList());

                var atividades = AtividadeService.HashNomeAtividades(faltas.Select(x => x.IdAtividade).Distinct().ToList());

                // One entry is created per summary, that is per session, and not per date.
                foreach (var falta in faltas.GroupBy(x => x.IdSumario).Select(g => g.First()))
                {
                    var atividadeExtraFaltaJustificar = new AtividadeExtraFaltaJustificar
                    {
                        IdAluno = falta.IdAluno,
                        IdAtividade = falta.IdAtividade,
                        Data = falta.Data,
                        NomeAtividade = atividades.Try(falta.IdAtividade, ""),
                        Tempo = falta.HoraInicio,
                        IdSumario = falta.IdSumario
                    };
                    if (groupedDataDictionary.ContainsKey(falta.IdSumario))
                    {
                        // Each entry gets every absence the student has in that session, and
                        // none of the other sessions of the same date.
                        atividadeExtraFaltaJustificar.Faltas = groupedDataDictionary[falta.IdSumario].Select(x => new Falta
                        {
                            Id = x.Id,
                            IdTipoFalta = x.IdTipoFalta,
                            IdMotivoJustificacao = x.IdMotivoJustificacao
                        }).ToList();
                    }
                    retorno.Add(atividadeExtraFaltaJustificar);

                }
                return retorno;
            }
        }


        public static Result JustificaFalta(int idAluno, int idAtividade, DateTime data, string horaInicio, string horaFim, int idMotivoJustificacao, string user, string ip)
        {
            using (var dc = DBFactory.OpenDbConnection())
            {

                var dictParams = new Dictionary<string, object>();
                dictParams.Add("horaInicio", horaInicio);
                dictParams.Add("horaFim", horaFim);

                // The builder produces the join and the typed filters. The hour comparison is then
                // added as raw SQL with named parameters from dictParams. Only type 1 rows are
                // matched, so an absence that has already been changed to another type is not
                // found.
                var queryGetId = new JoinSqlBuilder<AtividadeExtraAlunoFalta, AtividadeExtraSumario>()
                    .Join<AtividadeExtraAlunoFalta, AtividadeExtraSumario>(f => f.IdSumario, s => s.Id)
                    .Select<AtividadeExtraAlunoFalta>(x => x.Id)
                    .Where<AtividadeExtraAlunoFalta>(x => x.IdAluno == idAluno && x.IdTipoFalta == (int)ETipoFalta.Injustificada)
                    .And<AtividadeExtraSumario>(x => x.IdAtividade == idAtividade && x.Data == data).ToSql()
                    + " AND AtividadeExtraSumario.HoraInicio = @horaInicio AND AtividadeExtraSumario.HoraFim = @horaFim";

                var idFalta = dc.SqlScalar<int?>(queryGetId, dictParams);

                // When no matching absence exists, nothing is written and the result is still Ok.
                if (idFalta == null) return Result.FromOk();

                var currentUser = SumariosService.GetUser(user, ip);
                int? idMotivo = null;

                // A reason id of zero or less is saved as null instead of being kept as an invalid
                // id.
                if (idMotivoJustificacao > 0)
                    idMotivo = idMotivoJustificacao;

                try
                {
                    // UpdateOnly writes only the four fields listed in the second lambda and
                    // leaves the other columns of that row as they are.
                    dc.UpdateOnly(new AtividadeExtraAlunoFalta
                    {
                        IdTipoFalta = (int)ETipoFalta.Justificada,
                        IdMotivoJustificacao = idMotivo,
                        ModifiedBy = currentUser,
                        ModifiedOn = DateTime.Now
                    }, x => new { x.IdTipoFalta, x.IdMotivoJustificacao, x.ModifiedBy, x.ModifiedOn },
                        x => x.Id == idFalta.Value);
                    return Result.FromOk();

                }
                catch
                {
                    // Any exception from the update becomes an error Result with an empty message.
                    return Result.FromError("");
                }
            }
        }


        public static Result SaveFaltasJustificar(AtividadeExtraFaltaJustificar faltasJustificar, string user)
        {

            // Absences flagged MarcadaApagar are removed before saving. The rest are wrapped in a
            // single AlunoFaltas for this student.
            var faltas = new List<AlunoFaltas>
                    {
                        new AlunoFaltas
                        {
                            IdAluno = faltasJustificar.IdAluno,
                            Faltas = faltasJustificar.Faltas.Where(x => !x.MarcadaApagar).ToList()
                        }
                    };



            // Only the Ok flag of the inner result is checked, and its message is dropped.
            if (!SaveFaltasJustificar(faltasJustificar.IdSumario, faltas, faltasJustificar.IdAluno, user).Ok)
            {
                return Result<int>.FromError("");
            }

            return Result.FromOk("");
        }

        public static void DeleteFaltas(List<Falta> faltas, DateTime data, string user, string ip)
        {

            // Returns before opening a connection, so an empty list never produces an update with
            // an empty IN list.
            if (!faltas.Any())
                return;

            using (var dc = DBFactory.OpenDbConnection())
            {
                var currentUser = SumariosService.GetUser(user, ip);
                // Rows are kept, but their type is set to 99 and their reason is cleared, which
                // hides them from GetFaltasJustificar.
                dc.UpdateOnly(new AtividadeExtraAlunoFalta
                {
                    IdTipoFalta = (int)ETipoFalta.Anulada,
                    IdMotivoJustificacao = null,
                    ModifiedBy = currentUser,
                    ModifiedOn = DateTime.Now
                }, x => new { x.IdTipoFalta, x.IdMotivoJustificacao, x.ModifiedBy, x.ModifiedOn },
                 x => Sql.In(x.Id, faltas.Select(z => z.Id)));
            }

        }



        /// <summary>
        /// Holds one joined row for GetDetalhesFaltas, filled by OrmLite column-name mapping.
        /// </summary>
        public class Helper
        {
            public int IdTipoFalta { get; set; }
            public DateTime Data { get; set; }
            public string HoraInicio { get; set; }
            public string HoraFim { get; set; }
            public int IdProfessor { get; set; }
            public int IdAtividade { get; set; }
        }

        /// <summary>
        /// Holds one joined row for GetFaltasJustificar. Its properties are filled only when the
        /// query selects a column with the same name.
        /// </summary>
        public class HelperFaltasJustificar
        {
            public int Id { get; set; }
            public int IdAtividade { get; set; }
            public int IdSumario { get; set; }
            public DateTime Data { get; set; }
            public string NomeAtividade { get; set; }
            public int IdAluno { get; set; }
            public string HoraInicio { get; set; }
            public string HoraFim { get; set; }
            public int IdTipoFalta { get; set; }
            public int IdMotivoJustificacao { get; set; }
        }


        /// <summary>
        /// Opens a connection just for this save and disposes it after
        /// SumariosService.SaveSumarioFaltas returns.
        /// </summary>
        private static Result SaveFaltasJustificar(int idSumario, List<AlunoFaltas> faltas, int idAluno, string user)
        {
            using (var dc = DBFactory.OpenDbConnection())
            {
                return SumariosService.SaveSumarioFaltas(dc, idSumario, faltas, user);
            }
        }



    }


}
