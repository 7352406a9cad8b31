// A stand-in for CefSharp's response types (script results, page loads, binding options).
namespace CefSharp
{
    public class JavascriptResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public object Result { get; set; }
    }

    public class LoadUrlAsyncResponse
    {
        public LoadUrlAsyncResponse(int errorCode, int httpStatusCode)
        {
            ErrorCode = errorCode;
            HttpStatusCode = httpStatusCode;
        }

        public int ErrorCode { get; }

        public int HttpStatusCode { get; }

        public bool Success => ErrorCode == 0 && HttpStatusCode == 200;
    }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder => new BindingOptions();

        public bool CamelCaseJavascriptNames { get; set; } = true;
    }
}
