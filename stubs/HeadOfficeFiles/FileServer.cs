// Stand-in for the head office's file web service: answers POST {prefix}GetFileRequest with a file read from a folder.
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace HeadOfficeFiles
{
    public sealed class FileServer : IDisposable
    {
        private sealed class Request
        {
            public string Path { get; set; }
        }

        private sealed class Response
        {
            public bool Result { get; set; }
            public string FileName { get; set; }
            public byte[] Content { get; set; }
            public string Ex { get; set; }
        }

        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private readonly HttpListener listener = new HttpListener();
        private readonly string root, endpoint;
        private Task loop;

        public FileServer(string prefix, string root)
        {
            if (string.IsNullOrWhiteSpace(prefix)) throw new ArgumentException("A listener prefix is required", nameof(prefix));
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("A root folder is required", nameof(root));
            prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            this.root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            endpoint = new Uri(prefix.Replace("://+", "://localhost").Replace("://*", "://localhost")).AbsolutePath + "GetFileRequest";
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            loop = Task.Run(Loop);
        }

        public void Stop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
            loop?.Wait();
        }

        public void Dispose()
        {
            Stop();
            listener.Close();
        }

        private async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var status = 200;
            Response answer;
            try
            {
                if (!string.Equals(context.Request.Url.AbsolutePath, endpoint, StringComparison.OrdinalIgnoreCase))
                {
                    status = 404;
                    answer = new Response { Ex = "Unknown request " + context.Request.Url.AbsolutePath };
                }
                else if (context.Request.HttpMethod != "POST")
                {
                    status = 405;
                    answer = new Response { Ex = "GetFileRequest must be POSTed" };
                }
                else
                {
                    Request request;
                    try
                    {
                        request = JsonSerializer.Deserialize<Request>(context.Request.InputStream, ReadOptions);
                    }
                    catch (JsonException)
                    {
                        request = null;
                    }
                    if (request == null)
                    {
                        status = 400;
                        answer = new Response { Ex = "The body must be a JSON object with a Path" };
                    }
                    else
                    {
                        answer = Read(request.Path);
                    }
                }
            }
            catch (Exception e)
            {
                status = 500;
                answer = new Response { Ex = e.Message };
            }
            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
            {
                // The client went away.
            }
        }

        // The file at the path under the root; '/' or '\' at the start and backslashes as separators are accepted.
        private Response Read(string path)
        {
            var relative = (path ?? "").Replace('\\', '/').TrimStart('/');
            if (relative.Length == 0)
            {
                return new Response { Ex = "No file path given" };
            }
            var full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return new Response { Ex = "Path is outside the file folder: " + path };
            }
            if (!File.Exists(full))
            {
                return new Response { Ex = "File not found: " + path };
            }
            return new Response { Result = true, FileName = Path.GetFileName(full), Content = File.ReadAllBytes(full) };
        }
    }
}
