// A stand-in for CefSharp's response types (script results, page loads, binding options).
namespace CefSharp
{
    public class JavascriptResponse
    {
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
    }
}
