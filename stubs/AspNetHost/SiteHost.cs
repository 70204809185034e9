// Stand-in for the xsp4 host: the part that lives in the site's own application domain and runs requests through
// HttpRuntime, with the worker request that carries one request in and its answer out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace AspNetHost
{
    [Serializable]
    public class RequestData
    {
        public string Method, Path, Query, RemoteAddress;
        public string[][] Headers;
        public byte[] Body;
        public int RemotePort, LocalPort;
    }

    [Serializable]
    public class ResponseData
    {
        public int Status = 200;
        public string Description;
        public List<string[]> Headers = new List<string[]>();
        public byte[] Body;
    }

    public class SiteHost : MarshalByRefObject
    {
        public ResponseData Process(RequestData request)
        {
            var worker = new WorkerRequest(request);
            HttpRuntime.ProcessRequest(worker);
            worker.Done.Wait();
            worker.Response.Body = worker.Output.ToArray();
            return worker.Response;
        }

        public override object InitializeLifetimeService() => null;
    }

    internal class WorkerRequest : SimpleWorkerRequest
    {
        private readonly RequestData request;
        private readonly Dictionary<string, string> headers;

        public WorkerRequest(RequestData request) : base(request.Path.TrimStart('/'), request.Query, TextWriter.Null)
        {
            this.request = request;
            headers = request.Headers.ToDictionary(h => h[0], h => h[1], StringComparer.OrdinalIgnoreCase);
        }

        public ResponseData Response { get; } = new ResponseData();
        public MemoryStream Output { get; } = new MemoryStream();
        public ManualResetEventSlim Done { get; } = new ManualResetEventSlim();

        public override string GetHttpVerbName() => request.Method;
        public override string GetHttpVersion() => "HTTP/1.1";
        public override string GetRemoteAddress() => request.RemoteAddress;
        public override int GetRemotePort() => request.RemotePort;
        public override int GetLocalPort() => request.LocalPort;
        public override string GetRawUrl() => request.Path + (request.Query.Length > 0 ? "?" + request.Query : "");

        public override string GetKnownRequestHeader(int index) =>
            headers.TryGetValue(GetKnownRequestHeaderName(index), out string value) ? value : null;

        public override string GetUnknownRequestHeader(string name) =>
            headers.TryGetValue(name, out string value) ? value : null;

        public override string[][] GetUnknownRequestHeaders() =>
            headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();

        public override byte[] GetPreloadedEntityBody() => request.Body;
        public override int GetPreloadedEntityBodyLength() => request.Body.Length;
        public override int GetTotalEntityBodyLength() => request.Body.Length;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Response.Status = statusCode;
            Response.Description = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value) =>
            Response.Headers.Add(new[] { GetKnownResponseHeaderName(index), value });

        public override void SendUnknownResponseHeader(string name, string value) =>
            Response.Headers.Add(new[] { name, value });

        public override void SendResponseFromMemory(byte[] data, int length) => Output.Write(data, 0, length);

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Position = offset;
                var buffer = new byte[length];
                int read = file.Read(buffer, 0, buffer.Length);
                Output.Write(buffer, 0, read);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length) =>
            throw new NotSupportedException();

        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest() => Done.Set();
    }
}
