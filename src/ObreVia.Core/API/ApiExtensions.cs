using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ObreVia.Core.API
{
    /// <summary>
    /// JSON and Base64 helpers shared by ApiClient and CryptoHelper. Newtonsoft is used throughout
    /// because some models (PhysicalDocument) bind public fields.
    /// </summary>
    public static class ApiExtensions
    {
        public static async Task<T?> ReadJsonObject<T>(this HttpResponseMessage response)
        {
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static HttpContent ToJsonHttpContent<T>(this T value)
        {
            // Enums go out by name: the models' System.Text.Json converters mean nothing to Newtonsoft.
            var content = new StringContent(JsonConvert.SerializeObject(value, new StringEnumConverter()), Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return content;
        }

        public static string DataToBase64(this byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public static byte[] Base64ToData(this string base64)
        {
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// The text is Base64 of UTF-8 JSON, as the server wraps key material.
        /// </summary>
        public static T? Base64ToObject<T>(this string base64)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(base64.Base64ToData()));
        }
    }
}
