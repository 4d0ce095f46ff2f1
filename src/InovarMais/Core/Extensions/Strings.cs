using System.Drawing;
using System.IO;

namespace InovarMais.Core.Extensions
{
    public static class StringExtensions
    {
        /// <summary>The school year as text, e.g. 2025 gives "2025/2026".</summary>
        public static string ToStringAnoLectivo(this int anoLetivo) => $"{anoLetivo}/{anoLetivo + 1}";

        /// <summary>Substring that stops at the end of the text instead of throwing.</summary>
        public static string SafeSubstring(this string texto, int inicio, int tamanho)
        {
            if (texto == null || inicio >= texto.Length) return "";
            return texto.Substring(inicio, System.Math.Min(tamanho, texto.Length - inicio));
        }

        /// <summary>The image held in the bytes (throws when they are not an image).</summary>
        public static Image ToImage(this byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
                return new Bitmap(Image.FromStream(stream));
        }
    }
}
