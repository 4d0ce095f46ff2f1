/*
 * Writes audit rows for extracurricular actions and reads one school year's rows back for display.
 * Registar uses a connection the caller already holds and saves one row stamped with the caller's
 * IP and the local time. GetTodos opens its own connection, finds the year's activity ids, loads
 * the logs tied to those activities, and fills in activity names and student names looked up
 * through UtilService.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarServices.EnsinoBasico;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Linq;
using AtividadeExtra = InovarDal.IdentOrmModel.AtividadeExtra;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>
    /// Serviço para registar a actividade na tabela AtividadeExtraLog
    /// </summary>
    public static class AtividadeExtraLogService
    {
        /// <summary>
        /// Regista um log na tabela AtividadeExtraLog, 
        /// </summary>
        public static void Registar(System.Data.IDbConnection db, string desc, string userIp, int? idAluno = null, int? idAtividade = null, int? idPercurso = null)
        {
            // The IP address is what gets stored as CreatedBy, and the timestamp is local server
            // time, not UTC.
            db.Save(
                new AtividadeExtraLog()
                {
                    Descricao = desc,
                    IdAluno = idAluno,
                    IdAtividade = idAtividade,
                    IdPercurso = idPercurso,
                    CreatedBy = userIp,
                    CreatedOn = DateTime.Now
                });
        }

        /// <summary>
        /// Lista todos os logs de um determinado ano, da mais recente para a mais antiga
        /// </summary>
        public static Result<List<AtividadeExtraLogItem>> GetTodos(int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
            {

                var idsAtivs = db.Select<AtividadeExtra>(x => x.AnoLetivo == anoLetivo).Select(x => x.Id).ToList();

                // A year with no activities returns an empty successful list here, so the IN
                // filters below never get an empty id list.
                if (!idsAtivs.Any())
                    return Result<List<AtividadeExtraLogItem>>.FromOk(new List<AtividadeExtraLogItem>());

                var nomesAtividades = db
                                            .Select<AtividadeExtra>(x => Sql.In(x.Id, idsAtivs))
                                            .ToDictionary(x => x.Id, x => x.Nome);


                // Logs whose IdAtividade is null cannot match the IN filter, so entries recorded
                // only against a student or pathway are left out; sorting happens in memory after
                // the fetch.
                var logs = db
                            .Select<AtividadeExtraLog>(x => Sql.In(x.IdAtividade, idsAtivs)) //Filtrar logs das atividades do ano letivo AtividadeExtra corrente
                            .OrderByDescending(x => x.CreatedOn)
                            .ToList();


                // Distinct keeps each student id once, so a student with many log entries is
                // looked up only once.
                var idsAlunos = logs.Where(x => x.IdAluno.HasValue).Select(x => x.IdAluno.Value).Distinct().ToList();

                var nomesAlunos = UtilService.HashProcessosENomesAlunos(idsAlunos);

                // A missing id in either dictionary leaves that name null instead of throwing.
                return Result<List<AtividadeExtraLogItem>>.FromOk(
                        logs.Select(x => new AtividadeExtraLogItem()
                        {
                            Id = x.Id,
                            Descricao = x.Descricao,
                            NomeAtividade = x.IdAtividade == null ? null : (nomesAtividades.ContainsKey(x.IdAtividade.Value) ? nomesAtividades[x.IdAtividade.Value] : null),
                            IdAluno = x.IdAluno,
                            NomeAluno = x.IdAluno == null ? null : (nomesAlunos.ContainsKey(x.IdAluno.Value) ? nomesAlunos[x.IdAluno.Value].Item2 : null),
                            CreatedBy = x.CreatedBy,
                            CreatedOn = x.CreatedOn
                        }).ToList()
                    );
            }
        }
    }
}
