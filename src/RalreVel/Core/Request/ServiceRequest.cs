/*
 * Wraps one HttpClient to call a JSON service. Each request method first writes a bearer token and
 * a locale header from an IContext onto the client's default headers. It then sends a GET or POST
 * and turns a non-success status into a plain Exception. Responses read as strings go through
 * CheckException, which rethrows ValidatedException or ServiceErrorException payloads; otherwise
 * they are deserialized with Newtonsoft.Json and the shared settings. Request bodies are written
 * with System.Text.Json, which leaves out null properties. Headers live on DefaultRequestHeaders,
 * so anything set by one call, including per-call headers, carries into later calls on the same
 * client.
 */
using RalreVel.Core.DependencyInjection.Request;
using RalreVel.Core.Policy;
using RalreVel.Core.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalreVel.Core.Request
{
    public class ServiceRequest : IServiceRequest, IRequest
    {
        /// <summary>
        /// Every method changes this client's DefaultRequestHeaders rather than building a
        /// per-request message. Calls made at the same time on one instance therefore see each
        /// other's header values.
        /// </summary>
        private readonly HttpClient request;
        private readonly IConfiguration configuration;
        private readonly IServiceProvider provider;

        /// <summary>
        /// Holds the token and culture written before each request. It is resolved once in the
        /// constructor, and SetToken(String), SetCulture and SetContext write into it instead of
        /// replacing it.
        /// </summary>
        private readonly IContext loginContext;

        /// <summary>
        /// Newtonsoft settings used for every response deserialization, including the exception
        /// payloads in CheckException. They skip nulls and ignore reference loops, and they use a
        /// fixed date format string.
        /// </summary>
        private JsonSerializerSettings _jsonSettings;

        public ServiceRequest(
            HttpClient request,
            IConfiguration configuration,
            IServiceProvider provider)
        {
            this.request = request;
            this.configuration = configuration;
            this.provider = provider;
            // The next lines call GetToken and GetCulture on this result right away, so an
            // IContext must be resolvable from the provider when this class is built.
            this.loginContext = provider.GetService<IContext>();

            // BaseAddress 및 기본 요청 필요 설정
            this.request.BaseAddress = new Uri(configuration.GetValue<String>("RalreVel:ServiceRequest:BaseAddress"));
            // Add appends rather than replaces, so if the client already carries Accept values the
            // configured one is added alongside them.
            this.request.DefaultRequestHeaders.Add("Accept", configuration.GetValue<String>("RalreVel:ServiceRequest:DefaultRequestHeaders:Accept"));
            this.request.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginContext.GetToken());
            // The existing locale is removed first because Add on a header that is already present
            // would append a second value instead of replacing it.
            if (this.request.DefaultRequestHeaders.Contains("locale"))
                this.request.DefaultRequestHeaders.Remove("locale");
            this.request.DefaultRequestHeaders.Add("locale", loginContext.GetCulture());

            _jsonSettings = new()
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new DefaultContractResolver(),
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                DateFormatString = "yyyy-MM-dd HH:mm:ss",
            };
        }

        /// <summary>
        /// Updates the context and the client header together. Request methods copy the token from
        /// the context before each send, so both must change for the new token to survive the next
        /// call.
        /// </summary>
        public void SetToken(String token)
        {
            loginContext.SetToken(token);
            request.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        /// <summary>
        /// Same pattern as the token: the context is updated so that later requests, which reread
        /// the culture from it, keep this value.
        /// </summary>
        public void SetCulture(String culture)
        {
            loginContext.SetCulture(culture);
            if (request.DefaultRequestHeaders.Contains("locale"))
                request.DefaultRequestHeaders.Remove("locale");
            request.DefaultRequestHeaders.Add("locale", culture);
        }

        /// <summary>
        /// Reads the token from a freshly resolved IContext instead of the stored one and does
        /// nothing if none is registered. The stored context is not changed, so the next request
        /// method overwrites this header with the stored context's token.
        /// </summary>
        public void SetToken()
        {
            var context = provider.GetService<IContext>();

            if (context != null)
            {
                request.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", context.GetToken());
            }
        }

        public async Task<R> GetAsync<R>(String api)
        {
            return await GetWithHeadersAndQueryAsync<R>(api, null, null);
        }

        /*
         * @param Dictionary<String, String> queryParams
         * QueryString Parameter들
         */
        public async Task<R> GetWithQueryAsync<R>(String api, Dictionary<String, String> queryParams)
        {
            return await GetWithHeadersAndQueryAsync<R>(api, null, queryParams);
        }

        /*
         * @param Dictionary<String, String> headers
         * header값들
         */
        public async Task<R> GetWithHeadersAsync<R>(String api, Dictionary<String, String> headers)
        {
            return await GetWithHeadersAndQueryAsync<R>(api, headers, null);
        }

        /// <summary>
        /// Shared GET path for the three wrappers above. It builds the URL, applies extra headers,
        /// refreshes auth and locale, then checks the status and deserializes the body into R.
        /// </summary>
        public async Task<R> GetWithHeadersAndQueryAsync<R>(String api, Dictionary<String, String> headers, Dictionary<String, String> queryParams)
        {
            String url = api;
            // Query pairs are formed as key=value straight from the dictionary entries; a null or
            // empty dictionary leaves the URL as given.
            if (queryParams != null && queryParams.Count > 0)
            {
                var query = new List<String>();
                foreach (var param in queryParams)
                {
                    query.Add($"{param.Key}={param.Value}");
                }
                url = api + "?" + QuotedString.ToDelimiteredList(query.ToArray(), '&');
            }
            // Extra headers replace any default header of the same name and are never removed
            // afterwards, so they remain on later requests made through this client.
            if (headers != null && headers.Count > 0)
            {
                foreach (var header in headers)
                {
                    if (request.DefaultRequestHeaders.Contains(header.Key))
                        request.DefaultRequestHeaders.Remove(header.Key);
                    request.DefaultRequestHeaders.Add(header.Key, header.Value);
                }
            }
            // Auth and locale are rewritten from the context on every call, so any Authorization
            // or locale entry passed in headers is overridden here.
            request.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginContext.GetToken());
            if (request.DefaultRequestHeaders.Contains("locale"))
                request.DefaultRequestHeaders.Remove("locale");
            request.DefaultRequestHeaders.Add("locale", loginContext.GetCulture());
            // ResponseHeadersRead makes the call return once headers arrive; the body is read
            // afterwards by ReadAsStringAsync.
            var response = await request.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

            if (!response.IsSuccessStatusCode)
            {
                String responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                String? errors = String.Empty;
                // Cuts the text after the first 11 characters up to the first closing brace. For
                // example, {"errors":{"Name":["required"]}} gives a start of 11 and a first brace
                // at 30, so the message gets "Name":["required"].
                if (responseContent != null && responseContent.StartsWith("{\"errors\""))
                    errors = responseContent.Substring(11, responseContent.IndexOf("}") - 11);

                // Matches the reason phrase text, not the numeric status, so only a response whose
                // phrase is exactly Forbidden gets the localized no-permission message.
                if (response.ReasonPhrase == "Forbidden")
                    throw new Exception($"{CoreMessagePolicy.GetInstance(provider).ComposeMessage(CoreMessagePolicy.NO_PERMISSION)}");
                else
                    throw new Exception($"{response.ReasonPhrase}{(String.IsNullOrEmpty(errors) ? "" : "\r\n" + errors)}");
            }

            response.EnsureSuccessStatusCode();

            String responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // A successful status can still carry a serialized core exception, which is thrown
            // here before any attempt to read the body as R.
            CheckException(responseJson);

            return JsonConvert.DeserializeObject<R>(responseJson, _jsonSettings);
        }

        public async Task<R> PostAsJsonAsync<T, R>(String api, T data)
        {
            // Passes null headers, so only auth and locale are refreshed.
            return await PostAsJsonAsync<T, R>(api, null, data);
        }

        public async Task<R> PostAsJsonAsync<T, R>(String api, Dictionary<String, String> headers, T data)
        {
            if (headers != null && headers.Count > 0)
            {
                foreach (var header in headers)
                {
                    if (request.DefaultRequestHeaders.Contains(header.Key))
                        request.DefaultRequestHeaders.Remove(header.Key);
                    request.DefaultRequestHeaders.Add(header.Key, header.Value);
                }
            }
            request.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginContext.GetToken());
            if (request.DefaultRequestHeaders.Contains("locale"))
                request.DefaultRequestHeaders.Remove("locale");
            request.DefaultRequestHeaders.Add("locale", loginContext.GetCulture());

            // Nulls are dropped from the JSON body written by System.Text.Json, while responses
            // are read with Newtonsoft and _jsonSettings.
            var options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

            var response = await request.PostAsJsonAsync<T>(api, data, options);

            if (!response.IsSuccessStatusCode)
            {
                String responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                String? errors = String.Empty;
                if (responseContent != null && responseContent.StartsWith("{\"errors\""))
                    errors = responseContent.Substring(11, responseContent.IndexOf("}") - 11);

                if (response.ReasonPhrase == "Forbidden")
                    throw new Exception($"{CoreMessagePolicy.GetInstance(provider).ComposeMessage(CoreMessagePolicy.NO_PERMISSION)}");
                else
                    throw new Exception($"{response.ReasonPhrase}{(String.IsNullOrEmpty(errors) ? "" : "\r\n" + errors)}");
            }

            response.EnsureSuccessStatusCode();

            String responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            CheckException(responseJson);

            return JsonConvert.DeserializeObject<R>(responseJson, _jsonSettings);
        }
        /// <summary>
        /// Recognizes exception payloads by the exact start of the raw text, so the body must begin
        /// with the SourceCode property with no leading whitespace. A body that starts with the
        /// core prefix but names neither known type returns normally and is then deserialized as R.
        /// </summary>
        private void CheckException(String responseJson)
        {
            if (String.IsNullOrEmpty(responseJson) || !responseJson.StartsWith("{\"SourceCode\":\"RalreVel.Core."))
                return;
            if (responseJson.StartsWith("{\"SourceCode\":\"RalreVel.Core.ValidatedException"))
            {
                // The server's exception is rebuilt from the JSON and thrown to the caller as the
                // same type.
                throw JsonConvert.DeserializeObject<ValidatedException>(responseJson, _jsonSettings);
            }
            else if (responseJson.StartsWith("{\"SourceCode\":\"RalreVel.Core.ServiceErrorException"))
            {
                throw JsonConvert.DeserializeObject<ServiceErrorException>(responseJson, _jsonSettings);
            }
        }


        /// <summary>
        /// Sends a POST with no content at all, unlike the overload below, which sends an empty
        /// string body. The result is nullable because deserializing an empty or null JSON body
        /// yields the default value.
        /// </summary>
        public async Task<R?> PostAsJsonAsync<R>(String api, Dictionary<String, String>? headers)
        {
            if (headers != null && headers.Count > 0)
            {
                foreach (var header in headers)
                {
                    if (request.DefaultRequestHeaders.Contains(header.Key))
                        request.DefaultRequestHeaders.Remove(header.Key);
                    request.DefaultRequestHeaders.Add(header.Key, header.Value);
                }
            }
            request.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginContext.GetToken());
            if (request.DefaultRequestHeaders.Contains("locale"))
                request.DefaultRequestHeaders.Remove("locale");
            request.DefaultRequestHeaders.Add("locale", loginContext.GetCulture());
            var response = await request.PostAsync(api, null);

            if (!response.IsSuccessStatusCode)
            {
                String responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                String? errors = String.Empty;
                if (responseContent != null && responseContent.StartsWith("{\"errors\""))
                    errors = responseContent.Substring(11, responseContent.IndexOf("}") - 11);

                if (response.ReasonPhrase == "Forbidden")
                    throw new Exception($"{CoreMessagePolicy.GetInstance(provider).ComposeMessage(CoreMessagePolicy.NO_PERMISSION)}");
                else
                    throw new Exception($"{response.ReasonPhrase}{(String.IsNullOrEmpty(errors) ? "" : "\r\n" + errors)}");
            }

            response.EnsureSuccessStatusCode();

            String responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            CheckException(responseJson);
            return JsonConvert.DeserializeObject<R>(responseJson, _jsonSettings);
        }

        public async Task<R> PostAsJsonAsync<R>(String api)
        {
            request.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginContext.GetToken());
            if (request.DefaultRequestHeaders.Contains("locale"))
                request.DefaultRequestHeaders.Remove("locale");
            request.DefaultRequestHeaders.Add("locale", loginContext.GetCulture());
            // An empty StringContent is posted so the request carries a body object of zero
            // length.
            var response = await request.PostAsync(api, new StringContent(String.Empty));

            if (!response.IsSuccessStatusCode)
            {
                String responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                String? errors = String.Empty;
                if (responseContent != null && responseContent.StartsWith("{\"errors\""))
                    errors = responseContent.Substring(11, responseContent.IndexOf("}") - 11);

                if (response.ReasonPhrase == "Forbidden")
                    throw new Exception($"{CoreMessagePolicy.GetInstance(provider).ComposeMessage(CoreMessagePolicy.NO_PERMISSION)}");
                else
                    throw new Exception($"{response.ReasonPhrase}{(String.IsNullOrEmpty(errors) ? "" : "\r\n" + errors)}");
            }

            response.EnsureSuccessStatusCode();

            String responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            CheckException(responseJson);
            return JsonConvert.DeserializeObject<R>(responseJson, _jsonSettings);
        }

        /// <summary>
        /// The body is read only so CheckException can throw a serialized core exception; nothing
        /// is returned on success.
        /// </summary>
        public async Task PostAsync(String api)
        {
            request.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginContext.GetToken());
            if (request.DefaultRequestHeaders.Contains("locale"))
                request.DefaultRequestHeaders.Remove("locale");
            request.DefaultRequestHeaders.Add("locale", loginContext.GetCulture());
            var response = await request.PostAsync(api, new StringContent(String.Empty));

            if (!response.IsSuccessStatusCode)
            {
                String responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                String? errors = String.Empty;
                if (responseContent != null && responseContent.StartsWith("{\"errors\""))
                    errors = responseContent.Substring(11, responseContent.IndexOf("}") - 11);

                if (response.ReasonPhrase == "Forbidden")
                    throw new Exception($"{CoreMessagePolicy.GetInstance(provider).ComposeMessage(CoreMessagePolicy.NO_PERMISSION)}");
                else
                    throw new Exception($"{response.ReasonPhrase}{(String.IsNullOrEmpty(errors) ? "" : "\r\n" + errors)}");
            }

            response.EnsureSuccessStatusCode();

            String responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            CheckException(responseJson);

        }

        /// <summary>
        /// Downloads by POST with an empty body and writes the response to filePath, replacing any
        /// existing file. The body is not passed through CheckException, so an exception payload is
        /// saved as file content.
        /// </summary>
        public async Task DownloadFile(String api, String filePath,
            Action<Int64>? progressCallback = null,
            Action<String>? completedCallback = null)
        {
            request.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginContext.GetToken());
            if (request.DefaultRequestHeaders.Contains("locale"))
                request.DefaultRequestHeaders.Remove("locale");
            request.DefaultRequestHeaders.Add("locale", loginContext.GetCulture());
            var response = await request.PostAsync(api, new StringContent(String.Empty));

            if (!response.IsSuccessStatusCode)
            {
                String responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                String? errors = String.Empty;
                if (responseContent != null && responseContent.StartsWith("{\"errors\""))
                    errors = responseContent.Substring(11, responseContent.IndexOf("}") - 11);

                if (response.ReasonPhrase == "Forbidden")
                    throw new Exception($"{CoreMessagePolicy.GetInstance(provider).ComposeMessage(CoreMessagePolicy.NO_PERMISSION)}");
                else
                    throw new Exception($"{response.ReasonPhrase}{(String.IsNullOrEmpty(errors) ? "" : "\r\n" + errors)}");
            }

            response.EnsureSuccessStatusCode();

            Int64? totalBytes = response.Content.Headers.ContentLength;

            // Both streams are disposed when the block ends, before completedCallback runs, so the
            // file is closed when the callback sees it.
            using (var contentStream = await response.Content.ReadAsStreamAsync())
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[8192];
                Int64 totalRead = 0;
                int read;

                while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, read);
                    totalRead += read;

                    // The callback receives the running total, not the chunk size. If reads return
                    // 8192, 8192 and 3616 bytes, it is called with 8192, 16384 and 20000.
                    progressCallback?.Invoke(totalRead);
                }
            }
            completedCallback?.Invoke(filePath);
        }

        /// <summary>
        /// Posts a JSON body and returns the raw response stream without deserializing or calling
        /// CheckException. The caller must read and dispose the returned stream.
        /// </summary>
        public async Task<Stream> PostStreamAsync<T>(String api, Dictionary<String, String>? headers, T data)
        {
            if (headers != null && headers.Count > 0)
            {
                foreach (var header in headers)
                {
                    if (request.DefaultRequestHeaders.Contains(header.Key))
                        request.DefaultRequestHeaders.Remove(header.Key);
                    request.DefaultRequestHeaders.Add(header.Key, header.Value);
                }
            }

            request.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginContext.GetToken());
            if (request.DefaultRequestHeaders.Contains("locale"))
                request.DefaultRequestHeaders.Remove("locale");
            request.DefaultRequestHeaders.Add("locale", loginContext.GetCulture());

            var options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

            try
            {
                var response = await request.PostAsJsonAsync<T>(api, data, options).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    String responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    String? errors = String.Empty;
                    if (responseContent != null && responseContent.StartsWith("{\"errors\""))
                        errors = responseContent.Substring(11, responseContent.IndexOf("}") - 11);

                    if (response.ReasonPhrase == "Forbidden")
                        throw new Exception($"{CoreMessagePolicy.GetInstance(provider).ComposeMessage(CoreMessagePolicy.NO_PERMISSION)}");
                    else
                        throw new Exception($"{response.ReasonPhrase}{(String.IsNullOrEmpty(errors) ? "" : "\r\n" + errors)}");
                }

                response.EnsureSuccessStatusCode();

                // The response object is not disposed here; the stream stays tied to it until the
                // caller disposes the stream.
                return await response.Content.ReadAsStreamAsync();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Posts multipart form data as given, without the extra-header support of the JSON
        /// overloads, and deserializes the reply into R.
        /// </summary>
        public async Task<R> PostAsync<R>(String api, MultipartFormDataContent data)
        {
            request.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginContext.GetToken());
            if (request.DefaultRequestHeaders.Contains("locale"))
                request.DefaultRequestHeaders.Remove("locale");
            request.DefaultRequestHeaders.Add("locale", loginContext.GetCulture());

            var response = await request.PostAsync(api, data);

            if (!response.IsSuccessStatusCode)
            {
                String responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                String? errors = String.Empty;
                if (responseContent != null && responseContent.StartsWith("{\"errors\""))
                    errors = responseContent.Substring(11, responseContent.IndexOf("}") - 11);

                if (response.ReasonPhrase == "Forbidden")
                    throw new Exception($"{CoreMessagePolicy.GetInstance(provider).ComposeMessage(CoreMessagePolicy.NO_PERMISSION)}");
                else
                    throw new Exception($"{response.ReasonPhrase}{(String.IsNullOrEmpty(errors) ? "" : "\r\n" + errors)}");
            }

            response.EnsureSuccessStatusCode();

            String responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            CheckException(responseJson);

            return JsonConvert.DeserializeObject<R>(responseJson, _jsonSettings);
        }

        /// <summary>
        /// Appends directly to the default headers without removing an existing entry, so calling
        /// it twice with one name gives that header two values.
        /// </summary>
        public void AddHeaders(String name, String value)
        {
            request.DefaultRequestHeaders.Add(name, value);
        }

        /// <summary>
        /// Copies culture and token into the stored context instead of replacing it, so the header
        /// values change on the next request, not immediately.
        /// </summary>
        public void SetContext(IContext loginContext)
        {
            this.loginContext.SetCulture(loginContext.GetCulture());
            this.loginContext.SetToken(loginContext.GetToken());
        }

        /// <summary>
        /// Returns the shared client itself, so headers changed through it affect every method of
        /// this class.
        /// </summary>
        public HttpClient GetHttpClient()
        {
            return request;
        }
    }
}
