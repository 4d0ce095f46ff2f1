/*
 * Reads and updates a student's absences from extra activities. GetDetalhesFaltas joins absences,
 * session summaries and activities, narrows the join with optional filters, and maps each row to a
 * detail with a "start - end" time string. GetFaltasJustificar groups a school year's non-annulled
 * absences by summary and attaches activity names. JustificaFalta finds one unjustified absence
 * matching an activity, date and time slot and marks it justified. SaveFaltasJustificar hands the
 * absences of one summary that are not marked for deletion to SaveSumarioFaltas over a fresh
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions.Collections;
using ServiceStack.OrmLite;
using static galnevex.Services.AtividadesExtra.Services.SumariosService;

namespace galnevex.Services.AtividadesExtra.Services
{
    
    public class FaltasService
    {
        /// <summary>
        /// Filters only by student and activity: passing null for school year and dates leaves
        /// those filters off.
        /// </summary>
        public static List<AtividadeExtraFaltaDetalhe> GetDetalhesFaltas(int idAluno, int idAtividade)
        {
          //recupera os detalhes
            
          return GetDetalhesFaltas(idAluno, null, idAtividade, null, null);
        }

       /// <summary>
       /// Each optional filter is added only when it holds a value above zero, or above
       /// DateTime.MinValue for dates, so null, 0 and default(DateTime) all mean no filter. Both
       /// date bounds are inclusive, so passing the same day as inicio and fim keeps sessions dated
       /// exactly that day.
       /// </summary>
       internal static List<AtividadeExtraFaltaDetalhe> GetDetalhesFaltas(int idAluno, int? anoLetivo, int? idAtividade, DateTime? inicio, DateTime? fim)
       {
          // The second join reaches AtividadeExtra so the school-year filter can test AnoLetivo,
          // while only absence and summary columns are selected.
          var builder = new JoinSqlBuilder<AtividadeExtraAlunoFalta, AtividadeExtraSumario>()
             .Join<AtividadeExtraAlunoFalta, AtividadeExtraSumario>(f => f.IdSumario, s => s.Id)
             .Join<AtividadeExtraSumario, AtividadeExtra>(f => f.IdAtividade, s => s.Id)
             .SelectAll<AtividadeExtraAlunoFalta>()
             .SelectAll<AtividadeExtraSumario>()
             .Where<AtividadeExtraAlunoFalta>(x => x.IdAluno == idAluno);

          if (idAtividade != null && idAtividade.Value > 0)
             builder.And<AtividadeExtraSumario>(x => x.IdAtividade == idAtividade);

          if (anoLetivo != null && anoLetivo.Value > 0)
             builder.And<AtividadeExtra>(x => x.AnoLetivo == anoLetivo);

          if (inicio != null && inicio.Value > DateTime.MinValue)
             builder.And<AtividadeExtraSumario>(x => x.Data >= inicio.Value);

          if (fim != null && fim.Value > DateTime.MinValue)
             builder.And<AtividadeExtraSumario>(x => x.Data <= fim.Value);

          // Rows are read into Helper by column name, so Helper's property names must match the
          // selected columns.
          var linhas = IdentDataConnection.SqlList<Helper>(builder.ToSql());

          return linhas.Select(x => new AtividadeExtraFaltaDetalhe()
          {
             IdTipoFalta = x.IdTipoFalta,
             Data = x.Data,
             Tempo = $"{x.HoraInicio} - {x.HoraFim}",
             IdProfessor = x.IdProfessor,
             IdAtividade = x.IdAtividade
          }).ToList();
          
       }
       
       /// <summary>
       /// Row shape for GetDetalhesFaltas, holding only the columns the mapping reads.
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
       /// Returns one entry per session summary, each carrying the student's absences from that
       /// session in the given school year.
       /// </summary>
       public static List<AtividadeExtraFaltaJustificar> GetFaltasJustificar(int idAluno, int anoLetivo)
        {
            List<AtividadeExtraFaltaJustificar> faltas = new List<AtividadeExtraFaltaJustificar>();

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var builder = new JoinSqlBuilder<AtividadeExtraAlunoFalta, AtividadeExtraSumario>()
                    .Join<AtividadeExtraAlunoFalta, AtividadeExtraSumario>(f => f.IdSumario, s => s.Id)
                    .Join<AtividadeExtraSumario, AtividadeExtra>(s => s.IdAtividade, a => a.Id)
                    .Select<AtividadeExtraAlunoFalta>(x => new { x.Id, x.IdAluno, x.IdMotivoJustificacao, x.IdSumario, x.IdTipoFalta })
                    .Select<AtividadeExtraSumario>(x => new { IdSumario = x.Id, x.IdAtividade, x.HoraInicio, x.Data})
                    .Select<AtividadeExtra>(x => x.AnoLetivo)
                    .Where<AtividadeExtraAlunoFalta>(x => x.IdAluno == idAluno && x.IdTipoFalta != (int)ETipoFalta.Anulada)
                    .And<AtividadeExtra>(x => x.AnoLetivo == anoLetivo);

                var sql = IdentDataConnection.SqlList<HelperFaltasJustificar>(builder.ToSql());

                // Groups every row by summary, so each entry's Faltas list holds all of that
                // session's absences and not just the first row.
                Dictionary<int, List<HelperFaltasJustificar>> faltasPorSumario = linhas.GroupBy(x => x.IdSumario).ToDictionary(x => x.Key, z => z.ToList());
                
                // Activity names are fetched once for the distinct ids, and an id without a name
                // falls back to an empty string through Try.
                Dictionary<int, string> dicAtividades = AtividadeService.HashNomeAtividades(linhas.Select(x => x.IdAtividade).Distinct().ToList());

                // The first row of each group supplies the session data shared by its rows. Only
                // HoraInicio becomes Tempo here, unlike the "start - end" form in
                // GetDetalhesFaltas.
                foreach (var item in linhas.GroupBy(x => x.IdSumario).Select(g => g.First()))
                {
                    AtividadeExtraFaltaJustificar atividade = new AtividadeExtraFaltaJustificar()
                    {
                        IdAluno = item.IdAluno,
                        IdAtividade = item.IdAtividade,
                        Data = item.Data,
                        NomeAtividade = dicAtividades.Try(item.IdAtividade, ""),
                        Tempo = item.HoraInicio,
                        IdSumario = item.IdSumario
                    };

                    if (faltasPorSumario.ContainsKey(item.IdSumario))
                        atividade.Faltas = faltasPorSumario[item.IdSumario].Select(x => new Falta()
                            {Id = x.Id, IdTipoFalta = x.IdTipoFalta, IdMotivoJustificacao = x.IdMotivoJustificacao}).ToList();
                    
                    faltas.Add(atividade);
                }

                return faltas;
            }
        }

       /// <summary>
       /// Row shape for the absences-to-justify query, grouped by IdSumario in GetFaltasJustificar.
       /// </summary>
       public class HelperFaltasJustificar
       {
          public int Id{ get; set; }
          public int IdAtividade{ get; set; }
          public int IdSumario{ get; set; }
          public DateTime Data{ get; set; }
          public string NomeAtividade{ get; set; }
          public int IdAluno{ get; set; }
          public string HoraInicio{ get; set; }
          public string HoraFim{ get; set; }
          public int IdTipoFalta{ get; set; }
          public int IdMotivoJustificacao { get; set; }
       }

       /// <summary>
       /// Changes at most one absence, setting an unjustified one to Justificada. When nothing
       /// matches, it still returns Ok, so callers cannot tell a no-op from an update.
       /// </summary>
       public static Result JustificaFalta(int idAluno, int idAtividade, DateTime data, string horaInicio, string horaFim, int idMotivoJustificacao, string user, string ip)
        {            
            using (var conn = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var parametros = new Dictionary<string, object>();
                parametros.Add("horaInicio", horaInicio);
                parametros.Add("horaFim", horaFim);

                var builder = new JoinSqlBuilder<AtividadeExtraAlunoFalta, AtividadeExtraSumario>()
                    .Join<AtividadeExtraAlunoFalta, AtividadeExtraSumario>(f => f.IdSumario, s => s.Id)
                    .Select<AtividadeExtraAlunoFalta>(x => x.Id)
                    .Where<AtividadeExtraAlunoFalta>(x => x.IdAluno == idAluno && x.IdTipoFalta == (int)ETipoFalta.Injustificada)
                    .And<AtividadeExtraSumario>(x => x.IdAtividade == idAtividade && x.Data == data);

                // The hour checks are appended as named parameters bound from parametros. The
                // appended AND text relies on the builder's SQL ending in its WHERE clause.
                string sql = builder.ToSql() 
                    + " AND AtividadeExtraSumario.HoraInicio = @horaInicio" +
                       " AND AtividadeExtraSumario.HoraFim = @horaFim";

                // SqlScalar yields the first column of the first row, so if several absences
                // match, only one is updated.
                var idFalta = conn.SqlScalar<int?>(sql, parametros);

                if (idFalta == null)
                    return Result.FromOk();

                var usuario = GetUser(user, ip);
                int? motivo = null;
                // A motive of 0 or less stores null, clearing any motive the absence had.
                if (idMotivoJustificacao > 0)
                    motivo = idMotivoJustificacao;

                try
                {
                    int id = idFalta.Value;
                    // UpdateOnly writes only the four listed columns to the row with that Id, and
                    // the other fields of the new object are ignored.
                    conn.UpdateOnly(new AtividadeExtraAlunoFalta 
                    { IdTipoFalta = (int)ETipoFalta.Justificada, IdMotivoJustificacao = motivo, ModifiedBy = usuario, ModifiedOn = DateTime.Now }, 
                        x => new { x.IdTipoFalta, x.IdMotivoJustificacao, x.ModifiedBy, x.ModifiedOn}, 
                        x => x.Id == id);
                    
                    return Result.FromOk();
                }
                catch (Exception ex)
                {
                    // Update failures come back as an error result carrying the exception message
                    // instead of being thrown.
                    return Result.FromError(ex.Message);
                }
            }
        }

       /// <summary>
       /// Drops absences flagged MarcadaApagar, then wraps the rest as a single AlunoFaltas for the
       /// student. A failure is reported with an empty message.
       /// </summary>
       public static Result SaveFaltasJustificar(AtividadeExtraFaltaJustificar faltasJustificar, string user)
       {
          List<AlunoFaltas> faltas = new List<AlunoFaltas>()
          {new AlunoFaltas() {IdAluno = faltasJustificar.IdAluno, Faltas = faltasJustificar.Faltas.Where(x => x.MarcadaApagar == false).ToList()}};

          var result = SaveFaltasJustificar(faltasJustificar.IdSumario, faltas, faltasJustificar.IdAluno, user);

          if (!result.Ok)
             return Result<int>.FromError("");

          return Result.FromOk("");
       }

        /// <summary>
        /// Opens its own connection for the save and delegates to SaveSumarioFaltas, imported
        /// through the static using of SumariosService.
        /// </summary>
        private static Result SaveFaltasJustificar(int idSumario, List<AlunoFaltas> faltas, int idAluno, string user)
        {
            using (var conn = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                return SaveSumarioFaltas(conn, idSumario, faltas, user);
            }
        }
    }

    
}
