using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using RalreVel.Core.DependencyInjection.Request;

namespace RalreVel.Core.Request
{
    /// <summary>
    /// API 데이터인 서비스 서버 요청
    /// 
    /// 정보저장소에 접속후 정보출력 요청서버작업
    /// </summary>
    public interface IServiceRequest : IRequest
    {
        /// <summary>
        /// The no-argument overload takes no token value, so the token it applies must come from
        /// state set earlier.
        /// </summary>
        void SetToken(string token);
        void SetCulture(string culture);
        void SetToken();

        Task<R> GetAsync<R>(string api);

        Task<R> GetWithQueryAsync<R>(string api, Dictionary<string, string> queryParams);

        Task<R> GetWithHeadersAsync<R>(string api, Dictionary<string, string> headers);

        Task<R> GetWithHeadersAndQueryAsync<R>(string api, Dictionary<string, string> headers, Dictionary<string, string> queryParams);

        Task<R> PostAsJsonAsync<T, R>(string api, T data);

        Task<R> PostAsJsonAsync<T, R>(string api, Dictionary<string, string> headers, T data);

        Task<R> PostAsJsonAsync<R>(string api, Dictionary<string, string> headers);

        Task<R> PostAsJsonAsync<R>(string api);

        Task PostAsync(string api);

        /// <summary>
        /// The returned task ends when the file is written, and fails with the request's error.
        /// Completion is also reported through completedCallback, and progress arrives as a long.
        /// </summary>
        Task DownloadFile(string api, string filePath, Action<long> progressCallback, Action<string> completedCallback);

        Task<R> PostAsync<R>(string api, MultipartFormDataContent data);

        /// <summary>
        /// Stream is IDisposable, so the caller must dispose the returned stream.
        /// </summary>
        Task<Stream> PostStreamAsync<T>(string api, Dictionary<string, string> headers, T data);

        void AddHeaders(string name, string value);

        void SetContext(IContext loginContext);

        /// <summary>
        /// Exposes the underlying client, so headers added to it are not confined to a single
        /// request.
        /// </summary>
        HttpClient GetHttpClient();


    }
}
