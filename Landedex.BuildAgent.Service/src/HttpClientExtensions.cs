/*
 * Adds a PATCH send helper: the value is serialized as JSON by a JsonMediaTypeFormatter into the
 * request body and sent through the client's SendAsync with the caller's token.
 */
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Service
{
    public static class HttpClientExtensions
    {
        public static Task<HttpResponseMessage> PatchAsJsonAsync<T>(this HttpClient client, string requestUri, T value, CancellationToken cancellationToken)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            if (string.IsNullOrEmpty(requestUri))
            {
                throw new ArgumentNullException("requestUri");
            }
            // For a value type T this check never fires, since such a value is never null.
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            var content = new ObjectContent<T>(value, new JsonMediaTypeFormatter());
            var request = new HttpRequestMessage(new HttpMethod("PATCH"), requestUri) { Content = content };
            // The response is returned as-is, so a non-success status code does not throw here.
            return client.SendAsync(request, cancellationToken);
        }
    }
}
