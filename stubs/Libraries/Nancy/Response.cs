// Stand-in of the Nancy web framework: only the response type and status codes the plug-in's waiter handlers return.
using System;
using System.IO;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        NotFound = 404
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; }
        public Action<Stream> Contents { get; set; }
    }
}
