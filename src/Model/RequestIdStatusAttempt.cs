using solbeto.Helper;

namespace solbeto.Model
{
    /// <summary>
    /// One poll of a request id: its kind and, for Completed or Error, the body and status code
    /// the server stored.
    /// </summary>
    public class RequestIdStatusAttempt<T>
    {
        public RequestIdStatusKind Kind { get; private set; }
        public T Body { get; private set; }
        public int StatusCode { get; private set; }

        public static RequestIdStatusAttempt<T> NotFound() => new RequestIdStatusAttempt<T> { Kind = RequestIdStatusKind.NotFound };
        public static RequestIdStatusAttempt<T> Processing() => new RequestIdStatusAttempt<T> { Kind = RequestIdStatusKind.Processing };
        public static RequestIdStatusAttempt<T> Unavailable() => new RequestIdStatusAttempt<T> { Kind = RequestIdStatusKind.Unavailable };
        public static RequestIdStatusAttempt<T> Completed(T body, int statusCode) => new RequestIdStatusAttempt<T> { Kind = RequestIdStatusKind.Completed, Body = body, StatusCode = statusCode };
        public static RequestIdStatusAttempt<T> Error(T body, int statusCode) => new RequestIdStatusAttempt<T> { Kind = RequestIdStatusKind.Error, Body = body, StatusCode = statusCode };
    }
}
