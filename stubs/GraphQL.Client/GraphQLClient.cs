// Stand-in for the GraphQL.Client packages (not served by any registry here). It holds only the
// members SambaPOSExt calls and does the real work: it posts {"query": ...} as JSON to the endpoint
// over the HttpClient it is given and reads "data" and "errors" with Newtonsoft.Json.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Abstractions;
using Newtonsoft.Json;

namespace GraphQL
{
    /// <summary>
    /// Only Query is kept, so requests go out as {"query": ...}; the library's request also carries
    /// Variables and OperationName.
    /// </summary>
    public class GraphQLRequest
    {
        [JsonProperty("query")]
        public string Query { get; set; }
    }

    /// <summary>
    /// Only Message is read; the library's error also has Locations, Path and Extensions, which
    /// this stub drops.
    /// </summary>
    public class GraphQLError
    {
        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class GraphQLResponse<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }

        [JsonProperty("errors")]
        public GraphQLError[] Errors { get; set; }
    }
}

namespace GraphQL.Client
{
    /// <summary>
    /// Only SendMutationAsync is declared; the library's interface also has SendQueryAsync and
    /// subscription streams.
    /// </summary>
    public interface IGraphQLClient
    {
        Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default(CancellationToken));
    }
}

namespace GraphQL.Client.Abstractions
{
    public interface IGraphQLJsonSerializer
    {
        string SerializeRequest(GraphQLRequest request);
        GraphQLResponse<T> DeserializeResponse<T>(string body);
    }
}

namespace GraphQL.Client.Serializer.Newtonsoft
{
    public class NewtonsoftJsonSerializer : IGraphQLJsonSerializer
    {
        public string SerializeRequest(GraphQLRequest request) => JsonConvert.SerializeObject(request);

        public GraphQLResponse<T> DeserializeResponse<T>(string body) => JsonConvert.DeserializeObject<GraphQLResponse<T>>(body);
    }
}

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClientOptions
    {
        public Uri EndPoint { get; set; }
    }

    public class GraphQLHttpRequestException : Exception
    {
        public GraphQLHttpRequestException(int statusCode, string content)
            : base("The HTTP request failed with status code " + statusCode + ".")
        {
            StatusCode = statusCode;
            Content = content;
        }

        public int StatusCode { get; }
        public string Content { get; }
    }

    public class GraphQLHttpClient : IGraphQLClient, IDisposable
    {
        private readonly GraphQLHttpClientOptions options;
        private readonly IGraphQLJsonSerializer serializer;
        private readonly HttpClient http;

        public GraphQLHttpClient(GraphQLHttpClientOptions options, IGraphQLJsonSerializer serializer, HttpClient httpClient)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public async Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            var content = new StringContent(serializer.SerializeRequest(request), Encoding.UTF8, "application/json");
            using (var response = await http.PostAsync(options.EndPoint, content, cancellationToken).ConfigureAwait(false))
            {
                var body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new GraphQLHttpRequestException((int)response.StatusCode, body);
                return serializer.DeserializeResponse<T>(body);
            }
        }

        public void Dispose()
        {
        }
    }
}
