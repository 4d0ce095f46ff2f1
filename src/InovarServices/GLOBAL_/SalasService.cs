using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using InovarServices.DALDTOs;
using static InovarDal.IdentDataConnection;

namespace InovarServices.GLOBAL_
{
    public static class SalasService
    {
        /// <summary>The school's rooms (table Sala), only the active ones with soActivas.</summary>
        public static List<DTOSala> DaListaDeSalas(bool soActivas)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<DTOSala>("SELECT * FROM Sala WHERE Activa OR NOT @soActivas ORDER BY Abreviatura", new { soActivas }).ToList();
        }

        /// <summary>Room id to room, for the ids found.</summary>
        public static Dictionary<int, DTOSala> HashSalas(List<int> ids)
        {
            if (!ids.Any()) return new Dictionary<int, DTOSala>();
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<DTOSala>("SELECT * FROM Sala WHERE Pk_Sala IN @ids", new { ids }).ToDictionary(x => x.Pk_Sala);
        }
    }

    public static class GestorSalasService
    {
        /// <summary>
        /// The rooms with Disponivel false where a scheduled event of the day overlaps the time
        /// from horaInicio to horaFim ("HH:mm").
        /// </summary>
        public static List<DTOSala> DaListaSalasComIndicacaoDisponibilidade(DateTime data, string horaInicio, string horaFim, bool soActivas)
        {
            var inicio = data.Date.Add(TimeSpan.Parse(horaInicio));
            var fim = data.Date.Add(TimeSpan.Parse(horaFim));
            using (var db = DBFactory.OpenDbConnection())
            {
                var ocupadas = db.Query<int>("SELECT DISTINCT IdSala FROM AtividadeExtraHorario WHERE IdSala IS NOT NULL AND Inicio < @fim AND Fim > @inicio", new { inicio, fim }).ToList();
                var salas = SalasService.DaListaDeSalas(soActivas);
                salas.ForEach(x => x.Disponivel = !ocupadas.Contains(x.Pk_Sala));
                return salas;
            }
        }
    }

    public static class FeriadosService
    {
        /// <summary>The holidays stored for the school year (table Feriado), date to description.</summary>
        public static Dictionary<DateTime, string> DaFeriadosAnoLetivoGuardadosAsDictionary(int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<(DateTime Data, string Descricao)>("SELECT Data, Descricao FROM Feriado WHERE AnoLetivo = @anoLetivo", new { anoLetivo })
                    .GroupBy(x => x.Data.Date).ToDictionary(x => x.Key, x => x.First().Descricao ?? "");
        }
    }
}
