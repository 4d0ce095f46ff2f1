using Newtonsoft.Json;

namespace InovarMais.Core.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>A copy of the object and of everything it holds, through a JSON round trip.</summary>
        public static T DeepClone<T>(this T source) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
    }
}
