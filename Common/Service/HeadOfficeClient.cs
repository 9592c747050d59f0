/*
 * Fetches a file from the head office over HTTP. Post serializes a GetFileRequest as JSON, sends
 * it and blocks until the answer comes back. It turns HTTP failures, transport errors, timeouts
 * and parse errors into a GetFileResponse with Result false and a text in Ex, so callers check
 * Result rather than catching those. The answer is read case-insensitively, and a byte[] travels
 * as base64 in System.Text.Json.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Common.Service.ServiceModel.File;

namespace Common.Service.ServiceModel.File
{
    // Wire format: POST {baseUrl}/GetFileRequest with {"Path":"..."};
    // answer {"Result":true,"FileName":"a.jpg","Content":"<base64>","Ex":null}.
    public class GetFileRequest
    {
        /// <summary>
        /// The parameterless constructor lets a JSON serializer create the object.
        /// </summary>
        public GetFileRequest()
        {
        }

        public GetFileRequest(string path)
        {
            Path = path;
        }

        public string Path { get; set; }
    }

    public class GetFileResponse
    {
        public bool Result { get; set; }
        public string FileName { get; set; }
        public byte[] Content { get; set; }
        public string Ex { get; set; }
    }
}

namespace Common.Service.ServiceHelper
{
    // JSON-over-HTTP client of the head office's file service.
    public class HeadOfficeClient
    {
        /// <summary>
        /// One HttpClient is shared by every instance so connections are reused; its timeout is the
        /// library default.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        private static readonly JsonSerializerOptions _readOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public HeadOfficeClient(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException("Empty head office url", nameof(baseUrl));
            // Trailing slashes are removed, so a base URL ending in '/' gives the same request URL
            // as one without it.
            BaseUrl = baseUrl.TrimEnd('/');
        }

        public string BaseUrl { get; }

        public GetFileResponse Post(GetFileRequest request)
        {
            try
            {
                using var message = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/GetFileRequest")
                {
                    Content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json"),
                };
                // Send is synchronous and blocks the calling thread until the response headers
                // arrive.
                using var response = _http.Send(message);
                using var reader = new System.IO.StreamReader(response.Content.ReadAsStream(), Encoding.UTF8);
                var body = reader.ReadToEnd();
                // The body is read before the status check, so a failed call still reports the
                // server's text, for example 'HTTP 404 Not Found: ...'.
                if (!response.IsSuccessStatusCode)
                    return new GetFileResponse { Result = false, Ex = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {body}" };
                // A JSON 'null' body deserializes to null and becomes a failed response.
                return JsonSerializer.Deserialize<GetFileResponse>(body, _readOptions)
                    ?? new GetFileResponse { Result = false, Ex = "Empty answer from head office" };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is System.IO.IOException || ex is JsonException)
            {
                // TaskCanceledException covers HttpClient timeouts. Exception types not listed in
                // the filter propagate to the caller.
                return new GetFileResponse { Result = false, Ex = ex.Message };
            }
        }
    }
}
