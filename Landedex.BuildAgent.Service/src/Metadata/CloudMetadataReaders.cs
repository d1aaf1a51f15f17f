using System;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Services;
using Newtonsoft.Json;

namespace Landedex.BuildAgent.Service
{
    /// <summary>
    /// An Amazon EC2 instance gets its metadata as the instance's user data, the same JSON as
    /// vm-settings.json, from the instance metadata service (IMDSv2: a session token first).
    /// Setting AmazonEC2MetadataUrl names another address for that service.
    /// </summary>
    public class AmazonEC2MetadataReader : IMetadataReader
    {
        private readonly IApplicationSettings _settings;

        public AmazonEC2MetadataReader(IApplicationSettings settings)
        {
            _settings = settings;
        }

        public async Task<WorkerMetadata> ReadMetadata()
        {
            var baseUrl = (_settings.GetSetting("AmazonEC2MetadataUrl") ?? "http://169.254.169.254").TrimEnd('/');
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

            var tokenRequest = new HttpRequestMessage(HttpMethod.Put, baseUrl + "/latest/api/token");
            tokenRequest.Headers.Add("X-aws-ec2-metadata-token-ttl-seconds", "300");
            var tokenResponse = await client.SendAsync(tokenRequest);
            tokenResponse.EnsureSuccessStatusCode();
            var token = await tokenResponse.Content.ReadAsStringAsync();

            var userDataRequest = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/latest/user-data");
            userDataRequest.Headers.Add("X-aws-ec2-metadata-token", token);
            var userDataResponse = await client.SendAsync(userDataRequest);
            userDataResponse.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<WorkerMetadata>(await userDataResponse.Content.ReadAsStringAsync());
        }
    }

    /// <summary>
    /// A Google Compute Engine instance gets its metadata as the instance attributes landedexUrl
    /// and workerId. Setting GceMetadataUrl names another address for the metadata server.
    /// </summary>
    public class GceMetadataReader : IMetadataReader
    {
        private readonly IApplicationSettings _settings;

        public GceMetadataReader(IApplicationSettings settings)
        {
            _settings = settings;
        }

        public async Task<WorkerMetadata> ReadMetadata()
        {
            var baseUrl = (_settings.GetSetting("GceMetadataUrl") ?? "http://metadata.google.internal").TrimEnd('/');
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.Add("Metadata-Flavor", "Google");

            async Task<string> Attribute(string name) =>
                await client.GetStringAsync($"{baseUrl}/computeMetadata/v1/instance/attributes/{name}");

            return new WorkerMetadata { LandedexUrl = await Attribute("landedexUrl"), WorkerId = await Attribute("workerId") };
        }
    }
}
