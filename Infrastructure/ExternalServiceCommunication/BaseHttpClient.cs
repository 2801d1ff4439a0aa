/*
 * Generic JSON HTTP client whose public Get, Post, Put and Delete methods each build an
 * HttpRequestMessage and hand it to one private sender. The sender creates a client from the
 * factory, adds any optional headers, sends the request and requires a success status. It then
 * deserializes the body with System.Text.Json. A body of JSON null yields a new T rather than
 * null, and HTTP failures are logged with method and URI before being rethrown.
 */
using Application.Abstractions.ExternalServiceCommunication;
using Microsoft.Extensions.Logging;
using Polly;
using System.Net.Http.Json;
using System.Text.Json;

namespace Infrastructure.ExternalServiceCommunication
{
    public class BaseHttpClient : IBaseHttpClient
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<BaseHttpClient> _logger;

        public BaseHttpClient(IHttpClientFactory httpClientFactory, ILogger<BaseHttpClient> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        private async Task<T> SendRequestAsync<T>(HttpRequestMessage requestMessage, Dictionary<string, string> headers = null) where T : class, new()
        {

            try
            {
                // A fresh client is made per call; the factory pools the underlying handlers, so
                // disposing the client here does not drop pooled connections.
                using var httpClient = _httpClientFactory.CreateClient();

                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        requestMessage.Headers.Add(header.Key, header.Value);
                    }
                }

                var response = await httpClient.SendAsync(requestMessage);

                // Non-2xx statuses throw HttpRequestException, which the catch below logs and
                // rethrows; deserialization errors are not caught there.
                response.EnsureSuccessStatusCode();

                _logger.LogInformation($"Request {requestMessage.Method} to {requestMessage.RequestUri} was successful");

                using var contentStream = await response.Content.ReadAsStreamAsync();
                var deserializedObject = await System.Text.Json.JsonSerializer.DeserializeAsync<T>(contentStream);
                return deserializedObject ?? new T();
            }
            catch (HttpRequestException ex)
            {


                _logger.LogError(ex, $"Request {requestMessage.Method} to {requestMessage.RequestUri} failed");
                throw;

            }
        }

        public async Task<T> GetAsync<T>(string requestUri, int id = 0, string name = null, Dictionary<string, string> headers = null) where T : class, new()
        {
            // Replaces any query already in requestUri and inserts name as given, so the defaults
            // send "?id=0&name=" and id 5 with name "abc" sends "?id=5&name=abc".
            var uri = new UriBuilder(requestUri) { Query = $"id={id}&name={name}" };
            var request = new HttpRequestMessage(HttpMethod.Get, uri.Uri);
            return await SendRequestAsync<T>(request, headers);
        }

        public async Task<T> PostAsync<T, R>(string requestUri, R content, Dictionary<string, string> headers = null) where T : class, new()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
            {
                Content = JsonContent.Create(content)
            };
            return await SendRequestAsync<T>(request, headers);
        }

        public async Task<T> PutAsync<T, R>(string requestUri, R content, Dictionary<string, string> headers = null) where T : class, new()
        {
            var request = new HttpRequestMessage(HttpMethod.Put, requestUri)
            {
                Content = JsonContent.Create(content)
            };
            return await SendRequestAsync<T>(request, headers);
        }

        public async Task DeleteAsync(string requestUri, Dictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Delete, requestUri);
            // Uses object as T, so any JSON body returned by a delete is read and then discarded.
            await SendRequestAsync<object>(request, headers);
        }
    }
}
