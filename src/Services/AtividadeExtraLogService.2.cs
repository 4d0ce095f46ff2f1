/*
 * Writes one log row per call through OrmLite's Save, stamping it with the server's local time and
 * storing the given user IP as its author.
 */
using galnevex.Services.AtividadesExtra.Models;
using InovarDal.IdentOrmModel;
using ServiceStack.OrmLite;
using System;
using System.Data;

namespace galnevex.Services.AtividadesExtra.Services
{
    public static class AtividadeExtraLogService
    {
        /// <summary>
        /// The student, activity and path ids are optional and are stored as null when omitted.
        /// </summary>
        public static void Registar(IDbConnection db, string desc, string userIp, int? idAluno = null, int? idAtividade = null, int? idPercurso = null)
        {
            db.Save(new AtividadeExtraLog
            {
                Descricao = desc,
                CreatedBy = userIp,
                CreatedOn = DateTime.Now,
                IdAluno = idAluno,
                IdAtividade = idAtividade,
                IdPercurso = idPercurso
            });
        }
    }
}
