// Stand-in for the ZeroDep JSON library, which no package registry here serves. It holds only the
// members the library calls and hands the work on to JavaScriptSerializer (System.Web.Extensions).
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ZeroDep
{
    internal enum JsonSerializationOptions
    {
        TimeSpanAsText
    }

    internal class JsonOptions
    {
        /// <summary>
        /// Accepted for the callers' sake; JavaScriptSerializer has no TimeSpan settings to apply.
        /// </summary>
        public JsonSerializationOptions SerializationOptions { get; set; }
    }

    internal static class Json
    {
        /// <summary>
        /// Parses JSON text; JSON objects become Dictionary&lt;string, object&gt;.
        /// </summary>
        public static T Deserialize<T>(string json, JsonOptions options)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }

        /// <summary>
        /// Fills a T from a parsed JSON object, converting quoted values such as "true" or "6" to
        /// the property types.
        /// </summary>
        public static T ObjectFromJSONParsedDictionary<T>(Dictionary<string, object> parsed)
        {
            return new JavaScriptSerializer().ConvertToType<T>(parsed);
        }
    }
}
