using System;
using Dapper;
using InovarMais.Core.Shared;
using static InovarDal.IdentDataConnection;

namespace InovarServices
{
    /// <summary>
    /// The school's switches for one application, kept in table ConfigInovarAlunos (App, Chave,
    /// Valor); a switch is on when its value is "1" or "true", and off when it is missing.
    /// </summary>
    public class ConfigInovarAlunosManager
    {
        private readonly AppItem app;

        public ConfigInovarAlunosManager(AppItem app) { this.app = app; }

        private bool Ligado(string chave)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                var valor = db.ExecuteScalar<string>("SELECT Valor FROM ConfigInovarAlunos WHERE App = @app AND Chave = @chave", new { app = (int)app, chave });
                return valor != null && (valor.Trim() == "1" || valor.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
            }
        }

        public bool ColegioJalsaNo31Maio() => Ligado(nameof(ColegioJalsaNo31Maio));

        public bool NorvoVex31Maio() => Ligado(nameof(NorvoVex31Maio));

        public bool UsaAtividadesExtra() => Ligado(nameof(UsaAtividadesExtra));
    }
}
