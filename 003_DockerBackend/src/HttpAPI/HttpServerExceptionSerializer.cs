using System.Net;
using System.Net.Http;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;

namespace Docker.Backend.HttpAPI
{
    /// <summary>
    /// Turns an exception thrown by a controller into an error response whose body carries the
    /// exception's type and message.
    /// </summary>
    public class HttpServerExceptionSerializer : ExceptionHandler
    {
        public class ErrorModel
        {
            public string Type { get; set; }
            public string Message { get; set; }
        }

        public override void Handle(ExceptionHandlerContext context)
        {
            var error = new ErrorModel { Type = context.Exception.GetType().FullName, Message = context.Exception.Message };
            context.Result = new ResponseMessageResult(context.Request.CreateResponse(HttpStatusCode.InternalServerError, error));
        }
    }
}
