using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using Dapper;
using InovarServices.DALDTOs;
using static InovarDal.IdentDataConnection;

namespace InovarServices.GLOBAL_
{
    public class UtilService
    {
        /// <summary>The evaluation types (table TipoAvaliacao) with the given keys, in key order.</summary>
        public List<DTOTipoAvaliacao> DaListaTipoAvaliacao(int[] ids)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<DTOTipoAvaliacao>("SELECT * FROM TipoAvaliacao WHERE PK_TipoAvaliacao IN @ids ORDER BY PK_TipoAvaliacao", new { ids }).ToList();
        }

        /// <summary>A student placed in a class (AlunoTurma.Situacao) counts as enrolled in it.</summary>
        public const int SituacaoMatriculado = 1;

        /// <summary>The class placements (AlunoTurma.Situacao) that count as enrolled.</summary>
        public List<int> GetSituacoesMatriculado() => new List<int> { SituacaoMatriculado };

        /// <summary>The text without its accents, e.g. "Júlia" gives "Julia".</summary>
        public string StripAccents(string texto)
        {
            var sb = new StringBuilder();
            foreach (var c in (texto ?? "").Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// The name with each word capitalised; a name of more than two words keeps its first and
        /// last, with the initial of each one between: "ANA MARIA SILVA" gives "Ana M. Silva".
        /// </summary>
        public string ReduzNomeEColocaPriLetraMaiuscula(string nome)
        {
            var partes = (nome ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(x => char.ToUpper(x[0]) + x.Substring(1).ToLower()).ToList();
            if (partes.Count > 2)
                partes = new[] { partes[0] }.Concat(partes.Skip(1).Take(partes.Count - 2).Select(x => x[0] + ".")).Concat(new[] { partes.Last() }).ToList();
            return string.Join(" ", partes);
        }

        /// <summary>Sets each property of the target named by a key of the dictionary to its value.</summary>
        public void SetValuesOfDictionaryTo<T>(Dictionary<string, object> valores, ref T destino)
        {
            object caixa = destino;
            foreach (var v in valores)
                typeof(T).GetProperty(v.Key)?.SetValue(caixa, v.Value);
            destino = (T)caixa;
        }
    }
}
