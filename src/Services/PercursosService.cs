/*
 * Manages extracurricular tracks, each a row linked to activities per period, with student
 * sign-ups stored per activity link and enrollments stored separately. Reads open their own
 * connection and return Result wrappers. Writes run in one transaction each. Saving a track
 * rewrites its activity links by diffing them against the stored rows. Signing students up first
 * locks and checks each affected track's capacity, then inserts, commits and sends a confirmation
 * email. Removing a sign-up or a track also writes an audit log entry inside the same transaction.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarDal.DALIDENT;
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using Orm = InovarDal.IdentOrmModel;
using AtividadeExtra = InovarDal.IdentOrmModel.AtividadeExtra;
using galnevex.Services.AtividadesExtra.Models;
using InovarMais.Core.Extensions.Collections;
using ServiceStack.OrmLite;
using System;
using InovarDal;
using InovarServices.EnsinoBasico;
using galnevex.Services.Responses;
using ServiceStack.Text;

namespace galnevex.Services.AtividadesExtra.Services
{
	public class PercursosService
	{
		public static Result<List<AtividadeExtraPercursoSimples>> GetPercursos(int anoLetivo)
		{
			using (var db = DBFactory.OpenDbConnection())
			{
				var percursos = db.SelectParam<Orm.AtividadeExtraPercurso>(x => x.AnoLetivo == anoLetivo);

				var retorno = new List<AtividadeExtraPercursoSimples>();

				// Year names are resolved through one lookup built from the track year ids,
				// instead of one query per track.
				var hashAnos = UtilService.HashNomeAnoEscolar(percursos.Select(x => x.IdAno));

				foreach (var p in percursos)
				{
					var pp = new AtividadeExtraPercursoSimples();

					pp.IdPercurso = p.Id;
					pp.Ano = hashAnos[p.IdAno].NomeAbreviadoParaTurma;
					pp.Nome = p.Nome;
					pp.MinInscricoes = p.MinInscricoes;
					pp.MaxInscricoes = p.MaxInscricoes;

					retorno.Add(pp);
				}

				return Result<List<AtividadeExtraPercursoSimples>>.FromOk(retorno);
			}
		}

		/// <summary>
		/// Builds the track model with one entry per activity link; an activity linked in two
		/// periods yields two entries.
		/// </summary>
		public static Result<Models.AtividadeExtraPercurso> GetById(int id)
		{
			Orm.AtividadeExtraPercurso percurso = null;
			var percursoAtiv = new List<AtividadeExtraPercursoAtividade>();
			var atividades = new List<AtividadeExtra>();
			var retorno = new List<AtividadesPercurso>();

			using (var db = DBFactory.OpenDbConnection())
			{
				percurso = db.GetByIdParam<Orm.AtividadeExtraPercurso>(id);

				if(percurso == null)
				{
					return Result<Models.AtividadeExtraPercurso>.FromError("Percurso não encontrado");
				}

				// Links are loaded first so their activity ids can drive the activity query with
				// an IN clause.
				percursoAtiv = db.SelectParam<AtividadeExtraPercursoAtividade>(x => x.IdPercurso == id);

				var ids = percursoAtiv.Distinct(x => x.IdAtividade).ToList();

				atividades = db.SelectParam<AtividadeExtra>(x => Sql.In(x.Id, ids));
			}

			foreach (var at in atividades)
			{
				foreach (var pa in percursoAtiv)
				{
					if(at.Id == pa.IdAtividade)
					{
						// These counts run after the connection above is closed. Each opens its
						// own query per link, so cost grows with the number of links.
						var totalMatriculadosPercurso = GetAtividadeTotalMatriculados(pa.IdPercurso, pa.IdAtividade);
						// Total sign-ups recorded against this link, whether or not the student is
						// enrolled.
						var totalPercurso = GetPercursoAtividadeTotal(pa.Id);

						// TotalInscritosPercurso is sign-ups minus open enrollments, floored at
						// zero. For example, 12 sign-ups and 5 open enrollments give 7, and 3
						// sign-ups with 5 enrollments give 0.
						retorno.Add(new AtividadesPercurso() {
								Id = pa.IdAtividade,
								Nome = at.Nome,
								Obrigatoria = pa.Obrigatoria,
								IdPeriodo = pa.IdPeriodo,
								TotalInscricoes = AlunosService.GetTotalAlunosAtividade(pa.IdAtividade),
								IdAtividadePercurso = pa.Id,
								TotalInscritosPercurso = Math.Max(0, totalPercurso - totalMatriculadosPercurso),
								TotalMatriculadosPercurso = totalMatriculadosPercurso
							}
						);
					}
				}
			}

			var model = new Models.AtividadeExtraPercurso();

			model.IdPercurso = percurso.Id;
			model.Nome = percurso.Nome;
			model.AnoLetivo = percurso.AnoLetivo;
			model.IdAno = percurso.IdAno;
			model.IdsAtividades = percursoAtiv.Distinct(x => x.IdAtividade).ToList();
			model.Atividades = retorno;
			model.MinInscricoes = percurso.MinInscricoes;
			model.MaxInscricoes = percurso.MaxInscricoes;

			return Result<Models.AtividadeExtraPercurso>.FromOk(model);
		}

		/// <summary>
		/// The argument is an activity-link id, not a track id. Returns an empty list when there
		/// are no sign-ups or the link does not exist.
		/// </summary>
		public static Result<List<Models.AtividadeExtraPercursoInscricao>> GetInscricoes(int idAtividadePercurso)
		{
			var inscricoes = new List<Orm.AtividadeExtraPercursoInscricao>();

			var atividadePercurso = new AtividadeExtraPercursoAtividade();

			using (var db = DBFactory.OpenDbConnection())
			{
				inscricoes = db.SelectParam<Orm.AtividadeExtraPercursoInscricao>(x => x.IdAtividadePercurso == idAtividadePercurso);

				atividadePercurso = db.SelectParam<AtividadeExtraPercursoAtividade>(x => x.Id == idAtividadePercurso).FirstOrDefault();
			}

			var retorno = new List<Models.AtividadeExtraPercursoInscricao>();

			if (!inscricoes.Any())
			{
				return Result<List<Models.AtividadeExtraPercursoInscricao>>.FromOk(retorno);
			}

			if (atividadePercurso == null)
			{
				return Result<List<Models.AtividadeExtraPercursoInscricao>>.FromOk(retorno);
			}

			var hashAlunos = UtilService.HashNomesAlunos(inscricoes.Select(x => x.IdAluno).Distinct().ToList());

			// Matriculado is set from the students enrolled in this link's activity within its
			// track.
			var alunosMatriculados = AlunosService.GetMatriculados(atividadePercurso.IdAtividade, atividadePercurso.IdPercurso).Value.Select(x => x.IdAluno).ToList();


			foreach (var i in inscricoes)
			{
				// Sign-ups whose student has no name in the lookup are left out of the result.
				if (hashAlunos.ContainsKey(i.IdAluno))
				{
					var ii = new Models.AtividadeExtraPercursoInscricao();

					ii.IdAluno = i.IdAluno;
					ii.IdAtividadePercurso = i.IdAtividadePercurso;
					ii.IdPercurso = atividadePercurso.IdPercurso;
					ii.IdAtividade = atividadePercurso.IdAtividade;
					ii.Nome = hashAlunos[i.IdAluno];
					ii.Matriculado = alunosMatriculados.Contains(i.IdAluno);

					retorno.Add(ii);
				}
			}

			return Result<List<Models.AtividadeExtraPercursoInscricao>>.FromOk(retorno);
		}

		/// <summary>
		/// Updates the track when IdPercurso is positive and found; otherwise a new track row is
		/// created. Only the five fields below are copied from the model.
		/// </summary>
		public static Result Save(Models.AtividadeExtraPercurso model, string user, string ip)
		{
			var s_user = GetUser(user, ip);

			using (var db = DBFactory.OpenDbConnection())
			using (var trans = db.OpenTransaction())
			{
				try
				{
					Orm.AtividadeExtraPercurso _percurso = null;

					if (model.IdPercurso > 0)
					{
						_percurso = db.GetByIdParam<Orm.AtividadeExtraPercurso>(model.IdPercurso);
					}

					if (_percurso == null)
					{
						_percurso = new Orm.AtividadeExtraPercurso();
					}

					_percurso.AnoLetivo = model.AnoLetivo;
					_percurso.Nome = model.Nome;
					_percurso.IdAno = model.IdAno;
					_percurso.MinInscricoes = model.MinInscricoes;
					_percurso.MaxInscricoes = model.MaxInscricoes;

					db.Save(_percurso, s_user);

					// Links are written on the same connection before the commit, so the track row
					// and its links are stored together or not at all.
					SavePercursoAtividade(db, _percurso.Id, model.Atividades, s_user);

					trans.Commit();

					return Result.FromOk();
				}
				catch
				{
					return Result.FromError("");
				}
			}
		}

		/// <summary>
		/// Syncs links by the pair (activity, period). Stored pairs not in the new list are
		/// deleted, and matching pairs reuse their stored Id so SaveAll updates them. A null list
		/// deletes every stored link and saves nothing.
		/// </summary>
		private static void SavePercursoAtividade(IDbConnection db, int idPercurso, List<AtividadesPercurso> atividades, string userIp)
		{
			var toSaveBD = new List<AtividadeExtraPercursoAtividade>();

			if (atividades != null)
			{
				toSaveBD = atividades.Select(x =>
				new AtividadeExtraPercursoAtividade()
				{
					IdPercurso = idPercurso,
					IdAtividade = x.Id,
					Obrigatoria = x.Obrigatoria,
					IdPeriodo = x.IdPeriodo
				}).ToList();
			}


			var toDeletaDB = new List<AtividadeExtraPercursoAtividade>();

			// A zero id means a new track, which has no stored links to compare.
			if (idPercurso != 0)
			{
				toDeletaDB = db.SelectParam<AtividadeExtraPercursoAtividade>(x => x.IdPercurso == idPercurso);
			}

			if (toDeletaDB.Any())
			{
				var toDeleta = toDeletaDB.Where(x => !toSaveBD.Any(z => x.IdAtividade == z.IdAtividade && x.IdPeriodo == z.IdPeriodo));

				if (toDeleta.Any())
				{
					db.DeleteAll(toDeleta);
				}

				foreach (var tdb in toDeletaDB)
				{
					foreach (var tsdb in toSaveBD)
					{
						// Copying the stored Id onto the new object makes the save update the row
						// instead of inserting a duplicate.
						if (tdb.IdAtividade == tsdb.IdAtividade && tdb.IdPeriodo == tsdb.IdPeriodo)
						{
							tsdb.Id = tdb.Id;
						}
					}
				}
			}


			if (!toSaveBD.Any())
			{
				return;
			}

			db.SaveAll(toSaveBD, userIp);
		}

		/// <summary>
		/// The capacity check and the inserts share one transaction, so the row locks taken by the
		/// check hold until commit or disposal.
		/// </summary>
		public static AtividadeExtraInscreverResult SavePercursoInscricao(List<Models.AtividadeExtraPercursoInscricao> models, string user, string ip)
		{
			var s_user = AtividadeService.GetUser(user, ip);

			using (var db = DBFactory.OpenDbConnection())
			using (var trans = db.OpenTransaction())
			{
				try
				{
					var msgLimite = ValidaLimitePercurso(db, models);

					// Returns early without committing; disposing the uncommitted transaction
					// releases the locks and inserts nothing.
					if(msgLimite != null)
					{
						return new AtividadeExtraInscreverResult()
						{
							Ok = false,
							Message = msgLimite,
							LimiteInscricoes = true
						};
					}

					foreach (var am in models)
					{
						// A student already signed up to the link keeps the one sign-up.
						if (db.Count<Orm.AtividadeExtraPercursoInscricao>(x => x.IdAluno == am.IdAluno && x.IdAtividadePercurso == am.IdAtividadePercurso) > 0) continue;

						var inscricao = new Orm.AtividadeExtraPercursoInscricao();

						inscricao.IdAluno = am.IdAluno;

						inscricao.IdAtividadePercurso = am.IdAtividadePercurso;

						db.Save(inscricao, s_user);
					}

					trans.Commit();

					// The email goes out only after the commit, for the first positive student id
					// and every distinct positive link id in the request.
					var idAluno = models.Select(x => x.IdAluno).Where(x => x > 0).FirstOrDefault();

					if (idAluno > 0)
					{
						var idsAtividadesPercurso = models
						.Select(x => x.IdAtividadePercurso)
						.Where(x => x > 0)
						.Distinct()
						.ToList();

						ConsultaEmailService.EnviarConfirmacaoPercurso(idAluno, idsAtividadesPercurso);
					}

					return new AtividadeExtraInscreverResult()
					{
						Ok = true
					};
				}
				catch
				{
					return new AtividadeExtraInscreverResult()
					{
						Ok = false,
						Message = ""
					};
				}
			}
		}

		/// <summary>
		/// Returns a message for the first track over its limit, or null when every track passes.
		/// Tracks with no row, a null limit or a limit of zero or less are not limited.
		/// </summary>
		private static string ValidaLimitePercurso(IDbConnection db, List<Models.AtividadeExtraPercursoInscricao> models)
		{
			var idsAtividadesPercurso = models
				.Select(x => x.IdAtividadePercurso)
				.Distinct()
				.ToList();

			if(!idsAtividadesPercurso.Any())
			{
				return null;
			}

			var idsPercursos = db
				.Select<AtividadeExtraPercursoAtividade>(x => Sql.In(x.Id, idsAtividadesPercurso))
				.Select(x => x.IdPercurso)
				.Distinct()
				.OrderBy(x => x)
				.ToList();

			// Ids are sorted, so concurrent callers lock track rows in the same ascending order.
			foreach (var idPercurso in idsPercursos)
			{
				// UPDLOCK with ROWLOCK holds an update lock on the track row for the caller's
				// transaction, so concurrent sign-ups for the same track wait here.
				db.SqlScalar<int>(@"SELECT Id FROM dbo.AtividadeExtraPercurso WITH (UPDLOCK, ROWLOCK) WHERE Id = @idPercurso", new { idPercurso = idPercurso });
				
				var percurso = db.GetById<Orm.AtividadeExtraPercurso>(idPercurso);

				if (percurso == null) continue;

				if (percurso.MaxInscricoes == null) continue;

				if (percurso.MaxInscricoes.Value <= 0) continue;

				// Capacity is measured on the mandatory link with the highest id; a track with no
				// mandatory link is skipped.
				var idAtivObrigatoria = db.Select<AtividadeExtraPercursoAtividade>(x => x.IdPercurso == idPercurso && x.Obrigatoria)
					.Select(x => x.Id)
					.OrderBy(x => x)
					.LastOrDefault();

				if (idAtivObrigatoria == 0) continue;

				// This read goes through GetInscricoes, which opens its own connection.
				var dados = GetInscricoes(idAtivObrigatoria).Value;

				// Only sign-ups not yet enrolled count toward the limit.
				var totalInscricoes = dados.Count(x => !x.Matriculado);

				var idAlunos = dados.Select(x => x.IdAluno).ToList();

				var alunosNoModal = models.Select(x => x.IdAluno).Distinct().ToList();

				// Students already signed up to that link are not counted again.
				var alunosNovos = alunosNoModal.Except(idAlunos).ToList();

				if (alunosNovos.Any())
				{
					// With a limit of 20 and 18 pending sign-ups, 3 new students give 21 and are
					// refused, while 2 give exactly 20 and pass.
					if((totalInscricoes + alunosNovos.Count) > percurso.MaxInscricoes.Value)
					{
						return $"O percurso {percurso.Nome} atingiu o limite de inscrições.";
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Removes the student's sign-ups from every link of the track and ends their enrollments
		/// in it. The log entry is part of the same transaction.
		/// </summary>
		public static Result DeleteInscricao(Models.AtividadeExtraPercursoInscricao model, string user = null, string ip = null)
		{
			var s_user = AtividadeService.GetUser(user, ip);

			using (var db = DBFactory.OpenDbConnection())
			using (var trans = db.OpenTransaction())
			{
				try
				{
					var atividadesDoPercurso = db.Select<AtividadeExtraPercursoAtividade>(x => x.IdPercurso == model.IdPercurso);

					if (!atividadesDoPercurso.Any())
					{
						// A track with no links is reported as not found, and nothing is deleted.
						return Result.FromError("Atividade não encontrada");
					}

					foreach (var ativ in atividadesDoPercurso)
					{
						//Inscrições
						db.Delete<Orm.AtividadeExtraPercursoInscricao>(x => x.IdAtividadePercurso == ativ.Id && x.IdAluno == model.IdAluno);
					}

					//Termina a matrícula
					db.Delete<Orm.AtividadeExtraAluno>(x => x.IdAluno == model.IdAluno && x.IdPercurso == model.IdPercurso);

					AtividadeExtraLogService.Registar(db, "Inscrição no percurso removida", s_user, idAluno: model.IdAluno, idPercurso: model.IdPercurso);

					trans.Commit();

					return Result.FromOk();
				}
				catch (Exception ex)
				{
					trans.Rollback();

					return Result.FromError("Não foi possível concluir a operação.");
				}
			}
		}

		/// <summary>
		/// Deletes the track row and its links, then logs, all in one transaction.
		/// </summary>
		public static Result Delete(int idPercurso, string user = null, string ip = null)
		{
			var s_user = AtividadeService.GetUser(user, ip);

			using (var db = DBFactory.OpenDbConnection())
			using (var trans = db.OpenTransaction())
			{
				try
				{
					//Percurso
					db.DeleteByIdParam<Orm.AtividadeExtraPercurso>(idPercurso);
					//Atividades
					db.Delete<AtividadeExtraPercursoAtividade>(x => x.IdPercurso == idPercurso);

					AtividadeExtraLogService.Registar(db, "Percurso eliminado", s_user, idPercurso: idPercurso);

					trans.Commit();

					return Result.FromOk();
				}
				catch (Exception ex)
				{
					trans.Rollback();

					return Result.FromError("Não foi possível concluir a operação.");
				}
			}
		}

		internal static Dictionary<int, string> HashNomePercursos()
		{
			// Grouping by Id before ToDictionary keeps a duplicate id from throwing; the first
			// name wins.
			return DBFactory.Select<Orm.AtividadeExtraPercurso>().GroupBy(x => x.Id).ToDictionary(x => x.Key, z => z.First().Nome);
		}

		internal static Dictionary<int, string> HashNomePercursos(List<int> ids)
		{
			return GetByIds_Internal(ids).GroupBy(x => x.Id)
				.ToDictionary(x => x.Key, z => z.First().Nome);
		}

		/// <summary>
		/// Returns an empty list for null or empty ids without querying.
		/// </summary>
		internal static List<Orm.AtividadeExtraPercurso> GetByIds_Internal(List<int> ids)
		{
			if ((ids == null) || (!ids.Any()))
			{
				return new List<Orm.AtividadeExtraPercurso>();
			}

			return DBFactory.SelectParam<Orm.AtividadeExtraPercurso>(x => Sql.In(x.Id, ids));
		}

		/// <summary>
		/// A null entity gives an empty model. Atividades is left unset; only the ids passed in are
		/// filled.
		/// </summary>
		private static Models.AtividadeExtraPercurso ToModel(Orm.AtividadeExtraPercurso s, List<int> ativs)
		{
			if (s == null)
			{
				return new Models.AtividadeExtraPercurso();
			}

			return new Models.AtividadeExtraPercurso()
			{
				IdPercurso = s.Id,
				Nome = s.Nome,
				AnoLetivo = s.AnoLetivo,
				IdAno = s.IdAno,
				IdsAtividades = ativs,
				MinInscricoes = s.MinInscricoes,
				MaxInscricoes = s.MaxInscricoes
			};
		}

		/// <summary>
		/// A null model gives an empty entity. Id is copied, so a positive IdPercurso addresses an
		/// existing row.
		/// </summary>
		private static Orm.AtividadeExtraPercurso FromModel(Models.AtividadeExtraPercurso model)
		{
			if (model == null)
			{
				return new Orm.AtividadeExtraPercurso();
			}

			return new Orm.AtividadeExtraPercurso()
			{
				Id = model.IdPercurso,
				AnoLetivo = model.AnoLetivo,
				IdAno = model.IdAno,
				Nome = model.Nome,
				MinInscricoes = model.MinInscricoes,
				MaxInscricoes = model.MaxInscricoes
			};
		}

		public static int GetPercursoAtividadeTotal(int idAtividadePercurso)
		{
			return IdentDataConnection.GetScalar<Orm.AtividadeExtraPercursoInscricao, int>(x => Sql.Count(x.Id), z => z.IdAtividadePercurso == idAtividadePercurso);
		}

		public static int GetAtividadeTotalMatriculados(int idPercurso, int idAtividade)
		{
			// Counts only open enrollments, those where DataFim is null, for the given track and
			// activity.
			return IdentDataConnection.GetScalar<Orm.AtividadeExtraAluno, int>(x => Sql.Count(x.Id), z => z.IdAtividade == idAtividade && z.IdPercurso == idPercurso && z.DataFim == null);
		}

		public static string GetUser(string user, string ip)
		{
			return UtilService.BuildBySubSonic(user, ip, 250);
		}

		/// <summary>
		/// True when the student has at least one sign-up on any link of the track. A track with no
		/// links always gives false.
		/// </summary>
		public static bool VerificarAlunoPercurso(int idAluno, int idPercurso)
		{
			using (var db = DBFactory.OpenDbConnection())
			{
				var atividadesPercurso = db.SelectParam<AtividadeExtraPercursoAtividade>(x => x.IdPercurso == idPercurso);

				if (!atividadesPercurso.Any())
				{
					return false;
				}

				var idsAtividadesPercurso = atividadesPercurso.Select(x => x.Id).ToList();

				var atividade = db.Select<Orm.AtividadeExtraPercursoInscricao>(x => x.IdAluno == idAluno && Sql.In(x.IdAtividadePercurso, idsAtividadesPercurso));

				if (atividade.Count != 0)
				{
					return true;
				}

				return false;
			}
		}
	}
}
