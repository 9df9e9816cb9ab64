/*
 * Talks JSON to the update server through one HttpClient per instance. ReadPackageInfosAsync GETs
 * a product's package infos. PostJsonAsync, open to derived classes, posts an object and reads the
 * same type back. Both go through ReadJsonAsync, which throws HttpRequestException on a
 * non-success status before parsing. The shared settings write enums by name and SamVer as text
 * with its suffix. The address and the https flag are read once, when the class is first used.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DaltaDor.Models;
using DaltaDor.Models.Enumerations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DaltaDor.SoftwareApi
{
    /// <summary>
    /// Client of the update server, whose address is the "SoftwareApiUrl" app setting. It answers
    /// "packages/{productCode}" with the product's package infos and "locate" with the located
    /// download.
    /// </summary>
    public class SoftwareClient : IDisposable
    {
        /// <summary>
        /// Null when the setting is missing. The client then has no base address, and the relative
        /// requests below throw InvalidOperationException.
        /// </summary>
        private static readonly string baseUrl = ConfigurationManager.AppSettings["SoftwareApiUrl"];

        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter(), new SamVerConverter() },
        };

        /// <summary>
        /// True when the update server is not reached over https.
        /// </summary>
        public static bool ShowNonProductionWarning { get; } = baseUrl == null || !baseUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase);

        protected HttpClient HttpClient { get; }

        public SoftwareClient()
        {
            this.HttpClient = new HttpClient();
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                this.HttpClient.BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/");
            }
        }

        public async Task<PackageInfos> ReadPackageInfosAsync(string productCode, PlatformType platform, CancellationToken cancellationToken)
        {
            // The code is escaped. The platform is written by its enum name, e.g.
            // "?platform=Desktop".
            using (var response = await this.HttpClient.GetAsync("packages/" + Uri.EscapeDataString(productCode) + "?platform=" + platform, cancellationToken))
            {
                return await ReadJsonAsync<PackageInfos>(response);
            }
        }

        protected async Task<T> PostJsonAsync<T>(T body, string path, CancellationToken cancellationToken)
        {
            using (var content = new StringContent(JsonConvert.SerializeObject(body, jsonSettings), Encoding.UTF8, "application/json"))
            using (var response = await this.HttpClient.PostAsync(path, content, cancellationToken))
            {
                return await ReadJsonAsync<T>(response);
            }
        }

        private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response)
        {
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(), jsonSettings);
        }

        public void Dispose()
        {
            this.HttpClient.Dispose();
        }

        private sealed class SamVerConverter : JsonConverter<SamVer>
        {
            public override SamVer ReadJson(JsonReader reader, Type objectType, SamVer existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                // A JSON null or other non-string token gives null. Text is parsed leniently, so
                // "v2.1" reads, while an unreadable string throws from the SamVer constructor.
                return reader.Value is string text ? new SamVer(text, true) : null;
            }

            public override void WriteJson(JsonWriter writer, SamVer value, JsonSerializer serializer)
            {
                // The suffix is kept, so "1.0-rc1" round-trips, unlike the plain ToString. A null
                // version is written as JSON null.
                writer.WriteValue(value?.ToString(true));
            }
        }
    }
}
