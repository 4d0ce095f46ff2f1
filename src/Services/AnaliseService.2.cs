/*
 * Builds reporting views of extracurricular activities for one school year. GetMatriculas runs one
 * joined query that flattens activities, enrolments, technicians and schedule slots into Helper
 * rows. It loads student, professor, class and path lookups in bulk from the ids in those rows. It
 * then regroups the rows by activity and by enrolment to rebuild one analysis entry per enrolment.
 * GetAnaliseSumarios works separately from the schedule sessions that HorarioService returns and
 * labels the summary state of each session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Services.Responses;
using System.Data;
using ServiceStack.OrmLite;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarDal.IdentDataConnection;
using galnevex.Services.AtividadesExtra.Models;
using InovarServices.GLOBAL_;
using InovarServices.EnsinoBasico;
using InovarMais.Core.Extensions.Collections;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class AnaliseService
    {
        /// <summary>
        /// Returns one entry per distinct enrolment of each activity in the year, and always wraps
        /// the list as an Ok result.
        /// </summary>
        public static Result<List<AtividadeExtraAnalise>> GetMatriculas(int anoLetivo)
        {
            var analises = new List<AtividadeExtraAnalise>();

            var helpers = new List<Helper>();

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // With plain joins each activity yields one row per enrolment × technician ×
                // schedule slot combination. For example, 10 enrolments, 2 technicians and 3 slots
                // give 60 rows, and the grouping below collapses them again.
                var query = new JoinSqlBuilder<AtividadeExtra, AtividadeExtra>()
                    .Join<AtividadeExtraAluno, AtividadeExtra>(x => x.IdAtividade, z => z.Id)
                    .Join<InovarDal.IdentOrmModel.AtividadeExtraTecnico, AtividadeExtra>(x => x.IdAtividade, z => z.Id)
                    .Join<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario, AtividadeExtra>(x => x.IdAtividade, z => z.Id)
                    .Select<AtividadeExtra>(x => new
                    {
                        Id = x.Id,
                        Nome = x.Nome,
                        Tipo = x.Tipo
                    })
                    .Select<AtividadeExtraAluno>(x => new
                    {
                        IdMatricula = x.Id,
                        IdAluno = x.IdAluno,
                        IdPercurso = x.IdPercurso,
                        Cancelada = x.Cancelada,
                        DataInicio = x.DataInicio,
                        DataFim = x.DataFim
                    })
                    .Select<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdProfessor)
                    .Select<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => new
                    {
                        DiaSemana = x.DiaSemana,
                        HoraInicio = x.HoraInicio,
                        HoraFim = x.HoraFim
                    })
                    .Where<AtividadeExtra>(x => x.AnoLetivo == anoLetivo)
                ;

                // SqlList maps columns by name, so the aliases in the Select projections must
                // match Helper's property names. The enrolment key is aliased to IdMatricula so
                // that it does not clash with the activity Id.
                helpers = db.SqlList<Helper>(query.ToSql());
            }

            // The ids are collected once from every row so that each lookup below is a single bulk
            // call instead of one call per row.
            var idsAluno = helpers.Select(x => x.IdAluno).Distinct().ToList();
            var idsProf = helpers.Select(x => x.IdProfessor).Distinct().ToList();
            var hashProcessosAluno = UtilService.HashProcessosENomesAlunos(idsAluno);
            var hashNomesProf = UtilService.HashNomesProfessores(idsProf, true);
            var turmasAlunos = AlunoTurmaService.GetTurmasAlunos(idsAluno, anoLetivo, false, false, false);
            // Enrolments without a path are skipped here. Duplicate path ids are passed on as they
            // are.
            var idsPercursos = helpers.Where(x => x.IdPercurso.HasValue).Select(x => x.IdPercurso.Value).ToList();
            var percursosNomes = PercursosService.HashNomePercursos(idsPercursos);

            foreach (var group in helpers.GroupBy(x => x.Id))
            {
                // Activity-level fields repeat identically on every row of the group, so the first
                // row is enough.
                var h = group.First();

                var tecnicos = new List<galnevex.Services.AtividadesExtra.Models.AtividadeExtraTecnico>();
                // Distinct removes repeats created by the enrolment and schedule multiplication. A
                // professor with no known name gets an empty string.
                foreach (var p in group.Select(x => x.IdProfessor).Distinct())
                {
                    tecnicos.Add(new galnevex.Services.AtividadesExtra.Models.AtividadeExtraTecnico()
                    {
                        IdProfessor = p,
                        Nome = hashNomesProf.Try(p, "")
                    });
                }

                var horarios = new List<galnevex.Services.AtividadesExtra.Models.AtividadeExtraConfigHorario>();
                // Tuples compare by value, so identical day/start/end combinations collapse into
                // one slot.
                foreach (var ht in group.Select(x => Tuple.Create(x.DiaSemana, x.HoraInicio, x.HoraFim)).Distinct())
                {
                    horarios.Add(new galnevex.Services.AtividadesExtra.Models.AtividadeExtraConfigHorario()
                    {
                        DiaSemana = ht.Item1,
                        HoraInicio = ht.Item2,
                        HoraFim = ht.Item3
                    });
                }

                // Grouping by enrolment undoes the technician × slot multiplication. The enrolment
                // fields are identical in every row of a subgroup, so the first row is taken.
                foreach (var m in group.GroupBy(x => x.IdMatricula))
                {
                    var matricula = m.First();

                    var idAluno = matricula.IdAluno;
                    // A student missing from the lookup falls back to process 0 and an empty name.
                    var aluno = hashProcessosAluno.Try(idAluno, Tuple.Create(0, ""));
                    var idPercurso = matricula.IdPercurso;

                    // Every enrolment of the same activity receives the same Tecnicos and Horario
                    // list instances. Changing one entry's list changes them all.
                    var analise = new AtividadeExtraAnalise()
                    {
                        Id = h.Id,
                        Nome = h.Nome,
                        Tipo = h.Tipo,
                        Tecnicos = tecnicos,
                        Horario = horarios,
                        IdAluno = idAluno,
                        Processo = aluno.Item1,
                        NomeAluno = aluno.Item2,
                        DataInicio = matricula.DataInicio,
                        DataFim = matricula.DataFim
                    };

                    // Percurso is left unset when the path id is missing, is not positive, or has
                    // no known name.
                    if (idPercurso.HasValue && idPercurso.Value > 0 && percursosNomes.ContainsKey(idPercurso.Value))
                        analise.Percurso = percursosNomes[idPercurso.Value];

                    // Precedence is: cancelled first, then ended, then started, else not started.
                    // For example, a start date with an end date earlier than DateTime.Now gives
                    // Terminada. The result therefore depends on when the method is called.
                    if (matricula.Cancelada) analise.Estado = AtividadeExtraAnalise.EstadoMatricula.Cancelada;
                    else if (matricula.DataFim != null && matricula.DataFim < DateTime.Now) analise.Estado = AtividadeExtraAnalise.EstadoMatricula.Terminada;
                    else if (matricula.DataInicio != null) analise.Estado = AtividadeExtraAnalise.EstadoMatricula.Ativa;
                    else analise.Estado = AtividadeExtraAnalise.EstadoMatricula.NaoIniciada;

                    // Turma stays unset for students with no class in this school year.
                    if (turmasAlunos.ContainsKey(idAluno)) analise.Turma = turmasAlunos[idAluno].GetNomeTurmaComAno(" ");

                    analises.Add(analise);
                }
            }

            return Result<List<AtividadeExtraAnalise>>.FromOk(analises);
        }

        /// <summary>
        /// Flat row shape of the joined query. Each property name matches a column alias in
        /// GetMatriculas.
        /// </summary>
        public class Helper
        {
            public int IdMatricula { get; set; }
            public int? IdPercurso { get; set; }
            public int Id { get; set; }
            public string Nome { get; set; }
            public int IdAluno { get; set; }
            public int Tipo { get; set; }
            public int DiaSemana { get; set; }
            public DateTime? HoraInicio { get; set; }
            public DateTime? HoraFim { get; set; }
            public int IdProfessor { get; set; }
            public bool Cancelada { get; set; }
            public DateTime? DataInicio { get; set; }
            public DateTime? DataFim { get; set; }
        }

        public static Result<List<galnevex.Services.AtividadesExtra.Models.AtividadeExtraAnaliseSumario>> GetAnaliseSumarios(int anoLetivo, int idProf, DateTime inicio, DateTime fim)
        {
            var analises = new List<galnevex.Services.AtividadesExtra.Models.AtividadeExtraAnaliseSumario>();

            // A non-positive idProf, such as 0, becomes null, which is the value passed to
            // HorarioService for the technician filter.
            int? idTecnico = idProf <= 0 ? null : idProf;

            var horarios = HorarioService.GetHorario(anoLetivo, null, idTecnico, inicio, fim, true).Value;

            // With no sessions an empty Ok list is returned before any professor names are looked
            // up.
            if (horarios == null || horarios.Count == 0) return Result<List<galnevex.Services.AtividadesExtra.Models.AtividadeExtraAnaliseSumario>>.FromOk(analises);

            var idsProf = horarios.Select(h => h.IdProfessor).Distinct().ToList();
            var hashNomesProf = UtilService.HashNomesProfessores(idsProf, true);

            foreach (var h in horarios)
            {
                var analise = new galnevex.Services.AtividadesExtra.Models.AtividadeExtraAnaliseSumario()
                {
                    Atividade = h.NomeAtividade,
                    Data = h.Inicio.Date,
                    Tempo = $"{h.Inicio:HH:mm} - {h.Fim:HH:mm}",
                    Tecnico = hashNomesProf[h.IdProfessor],
                    Sumario = h.Sumario
                };

                // A professor absence overrides everything. Otherwise a blank summary gives "Não
                // elaborado". A written summary is "Elaborado" only when TemSumarioDoProfessor is
                // set, and "Não assinado" when it is not.
                analise.Estado = h.TemFaltaProfessor ? "Falta" : string.IsNullOrWhiteSpace(h.Sumario) ? "Não elaborado" : h.TemSumarioDoProfessor ? "Elaborado" : "Não assinado";

                analises.Add(analise);
            }

            return Result<List<galnevex.Services.AtividadesExtra.Models.AtividadeExtraAnaliseSumario>>.FromOk(analises);
        }
    }
}
