/*
 * Builds two reports on extracurricular activities. GetMatriculas runs one joined query over
 * activities, enrolments, staff and schedule slots for a school year, so each row is one enrolment
 * paired with one teacher and one slot. It then resolves student, teacher, class and pathway names
 * through lookup services in bulk and regroups the rows by activity and by enrolment, giving one
 * result per enrolment. GetAnaliseSumarios takes the schedule for a date range from
 * HorarioService, optionally narrowed to one teacher, and labels each session by teacher absence
 * and summary state. Neither method keeps state between calls, and the database connection stays
 * open only for the query.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions;
using InovarMais.Core.Extensions.Collections;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Linq;
using static InovarServices.GLOBAL_.AlunoService;
using AtividadeExtraTecnico = galnevex.Services.AtividadesExtra.Models.AtividadeExtraTecnico;
using AtividadeExtraConfigHorario = galnevex.Services.AtividadesExtra.Models.AtividadeExtraConfigHorario;
using AtividadeExtra = InovarDal.IdentOrmModel.AtividadeExtra;
using AtividadeExtraAluno = InovarDal.IdentOrmModel.AtividadeExtraAluno;
using UtilService = InovarServices.EnsinoBasico.UtilService;

namespace galnevex.Services.AtividadesExtra.Services {
    public class AnaliseService {

        /// <summary>
        /// Every enrolment of the year comes back with its activity's full teacher list and weekly
        /// schedule. The joins are inner joins, so an activity with no teacher or no schedule slot
        /// yields no rows, and its enrolments do not appear.
        /// </summary>
        public static Result<List<AtividadeExtraAnalise>> GetMatriculas(int anoLetivo) {
            List<AtividadeExtraAnalise> response = new List<AtividadeExtraAnalise>();

            List<Helper> data = new List<Helper>();

            Dictionary<int, string> tiposDisponiveis = new Dictionary<int, string>();

            using (var conn = DBFactory.OpenDbConnection()) {

                tiposDisponiveis = AtividadeService.GetNomesTipos(conn, anoLetivo);
                // The joins multiply rows: an activity with 2 teachers, 3 slots and 10 enrolments
                // gives 60 rows, which the grouping below collapses again.
                var query =
                    new JoinSqlBuilder<AtividadeExtra, AtividadeExtra>().Join<AtividadeExtraAluno, AtividadeExtra>(x => x.IdAtividade, z => z.Id)
                                                .Join<InovarDal.IdentOrmModel.AtividadeExtraTecnico, AtividadeExtra>(x => x.IdAtividade, z => z.Id)
                                                .Join<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario, AtividadeExtra>(x => x.IdAtividade, z => z.Id)
                                                .Select<AtividadeExtra>(x => new {
                                                    x.Id,
                                                    x.Nome,
                                                    x.Tipo
                                                })
                                                .Select<AtividadeExtraAluno>(x => new {
                                                    IdMatricula = x.Id,
                                                    x.IdAluno,
                                                    x.IdPercurso,
                                                    x.Cancelada,
                                                    x.DataInicio,
                                                    x.DataFim,
                                                })
                                                .Select<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdProfessor)
                                                .Select<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => new {
                                                    x.DiaSemana,
                                                    x.HoraInicio,
                                                    x.HoraFim
                                                }).Where<AtividadeExtra>(x => x.AnoLetivo == anoLetivo);

                // Columns are mapped onto Helper by name, which is why the enrolment id is aliased
                // IdMatricula so it does not collide with the activity Id.
                data = conn.SqlList<Helper>(query.ToSql());
            }

            //obter os nomes dos alunos através de processos
            List<int> alunos = data.Select(x => x.IdAluno).Distinct().ToList();
            List<int> professores = data.Select(x => x.IdProfessor).Distinct().ToList();

            // Each lookup is fetched once for the whole id list rather than once per row.
            var processos = UtilService.HashProcessosENomesAlunos(alunos);
            var nomesProfessores = UtilService.HashNomesProfessores(professores, true);
            var turmasDosAlunos = AlunoTurmaService.GetTurmasAlunos(alunos, anoLetivo);
            // Only enrolments with a pathway contribute ids, so a null IdPercurso never reaches
            // Value.
            var percursos = PercursosService.HashNomePercursos(data.Where(x => x.IdPercurso != null).Select(x => x.IdPercurso.Value).ToList());

            //agrupar por atividade
            foreach (var matriculaData in data.GroupBy(x => x.Id)) {
                // Id, Nome and Tipo are the same on every row of the group, so the first row is
                // enough for the activity fields.
                var helper = matriculaData.First();
                List<AtividadeExtraTecnico> tecnicos = new List<AtividadeExtraTecnico>();
                // A teacher with no name in the lookup gets an empty string. The tecnicos and
                // horario lists built here are assigned as the same instances to every enrolment
                // of this activity, so changing one entry's list changes them all.
                foreach (var idProf in matriculaData.Select(x => x.IdProfessor).Distinct()) {
                    tecnicos.Add(new AtividadeExtraTecnico {
                        IdProfessor = idProf,
                        Nome = nomesProfessores.Try(idProf, "")
                    });
                }   

                List<AtividadeExtraConfigHorario> horario = new List<AtividadeExtraConfigHorario>();
                // Tuple overrides equality, so Distinct removes the repeated slots produced by the
                // teacher join.
                foreach (var diaData in matriculaData.Select(x => Tuple.Create(x.DiaSemana, x.HoraInicio, x.HoraFim)).Distinct()) {
                    horario.Add(new AtividadeExtraConfigHorario {
                        DiaSemana = diaData.Item1,
                        HoraInicio = diaData.Item2,
                        HoraFim = diaData.Item3,
                    });
                }

                // Grouping by enrolment id turns the teacher-by-slot copies of an enrolment back
                // into one result entry.
                foreach (var alunoData in matriculaData.GroupBy(x => x.IdMatricula)) {
                    var alunoHelp = alunoData.First();
                    int id = alunoHelp.IdAluno;
                    // A student missing from the lookup gets process 0 and an empty name.
                    var info = processos.Try(id, Tuple.Create(0, ""));
                    var percurso = alunoHelp.IdPercurso;
                    var atividadeEx = new AtividadeExtraAnalise {
                        Id = helper.Id,
                        Nome = helper.Nome,
                        Tipo = helper.Tipo,
                        NomeTipo = tiposDisponiveis.Try(helper.Tipo, ""),
                        Tecnicos = tecnicos,
                        Horario = horario,
                        IdAluno = id,
                        Processo = info.Item1,
                        NomeAluno = info.Item2,
                        DataInicio = alunoHelp.DataInicio,
                        DataFim = alunoHelp.DataFim,
                    };

                    // The pathway is set only for a positive id found in the lookup; otherwise it
                    // keeps its default.
                    if (percurso != null && percurso.Value > 0 && percursos.ContainsKey(percurso.Value))
                        atividadeEx.Percurso = percursos[percurso.Value];

                    // The checks run in order, so the first match wins. A cancelled enrolment is
                    // Cancelada even if already ended. Otherwise an end date before DateTime.Now
                    // gives Terminada, so the same data can change state depending on when this
                    // runs. Otherwise a start date gives Inserida, and Partilhada covers
                    // enrolments without one. Example: not cancelled, ended yesterday, start date
                    // set gives Terminada.
                    if (alunoHelp.Cancelada)
                        atividadeEx.Estado = Estado.Cancelada;
                    else if (alunoHelp.DataFim != null && alunoHelp.DataFim < DateTime.Now)
                        atividadeEx.Estado = Estado.Terminada;
                    else if (alunoHelp.DataInicio != null)
                        atividadeEx.Estado = Estado.Inserida;
                    else
                        atividadeEx.Estado = Estado.Partilhada;

                    //Turmas
                    if (turmasDosAlunos.ContainsKey(id)) { atividadeEx.Turma = turmasDosAlunos[id].GetNomeTurmaComAno(" "); }
                    response.Add(atividadeEx);
                }
            }

            return Result<List<AtividadeExtraAnalise>>.FromOk(response);
        }
        /// <summary>
        /// Flat shape of one joined row. Property names must match the selected column names for
        /// SqlList to fill them.
        /// </summary>
        public class Helper {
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

        /// <summary>
        /// Returns one entry per scheduled session between inicio and fim, with the activity, date,
        /// time span, teacher name, summary text and a state label.
        /// </summary>
        public static Result<List<AtividadeExtraAnaliseSumario>> GetAnaliseSumarios(int anoLetivo, int idProf, DateTime inicio, DateTime fim) {
            List<AtividadeExtraAnaliseSumario> sumarios = new List<AtividadeExtraAnaliseSumario>();
            // A zero or negative idProf becomes null, which passes no teacher filter to the
            // schedule lookup.
            int? profId = idProf <= 0 ? null : idProf;

            var horario = HorarioService.GetHorario(anoLetivo, null, profId, inicio, fim, checkFaltas: true).Value;
            // A null or empty schedule gives an empty successful list instead of an error.
            if (horario == null || horario.Count == 0)
                return Result<List<AtividadeExtraAnaliseSumario>>.FromOk(sumarios);

            var profsNomes = UtilService.HashNomesProfessores(horario.Select(h => h.IdProfessor).Distinct().ToList(), comCarreira: true);

            foreach (var h in horario) {
                // Data keeps only the date part. Tempo is written as start and end times, for
                // example 09:00 - 10:30.
                var sumario = new AtividadeExtraAnaliseSumario {
                    Atividade = h.NomeAtividade,
                    Data = h.Inicio.Date,
                    Tempo = $"{h.Inicio:HH:mm} - {h.Fim:HH:mm}",
                    Tecnico = profsNomes[h.IdProfessor],
                    Sumario = h.Sumario
                };

                // Precedence: a teacher absence wins over everything; otherwise a blank or
                // whitespace summary is not written; otherwise the summary counts as written only
                // when TemSumarioDoProfessor is set. Example: summary text present but the flag
                // false gives Não assinado.
                sumario.Estado = h.TemFaltaProfessor ? "Falta" :
                                 String.IsNullOrWhiteSpace(h.Sumario) ? "Não elaborado" :
                                 h.TemSumarioDoProfessor ? "Elaborado" :
                                 "Não assinado";

                sumarios.Add(sumario);
            }

            return Result<List<AtividadeExtraAnaliseSumario>>.FromOk(sumarios);
        }
    }
}
