/*
 * Runs one HTTP request through HttpPost's connection, request and response objects as a fixed
 * chain of optional callbacks. Each public overload only picks one of three connection sources and
 * one of two request sources, then forwards to _Call. _Call gets a connection, lets the caller
 * adjust it, builds a request, lets the caller adjust it, sends it and passes the response to a
 * callback. A WebException raised while the request is prepared, sent or processed goes to the
 * error callback, which can mark it handled to stop it being rethrown. The generic overloads wrap
 * these callbacks so that the value from the response or error callback is returned to the caller.
 */
using System;
using System.Net;

using EVRIVIK.Common;

namespace EVRIVIK.Net.Internet
{
    public class HttpPostCall
    {
        /// <summary>
        /// Passed to the error callback, which reads Exception and sets Handled to true to stop the
        /// WebException being rethrown; a new instance is made for each failure, so Handled starts
        /// false.
        /// </summary>
        public class CallErrorHandler
        {
            public System.Net.WebException Exception { get; set; }
            public bool Handled { get; set; }
        }

        /// <summary>
        /// Used by the result-returning overloads: whatever the error callback leaves in Result
        /// becomes the return value, and it stays default(TResult) if the callback does not set it.
        /// </summary>
        public class CallErrorHandler<TResult>: CallErrorHandler
        {
            public TResult Result { get; set; }
        }

        /// <summary>
        /// A new default connection is created and disposed within the call, and the request is
        /// built from verb, url and reqOptions.
        /// </summary>
        public static void UrlCall(
            string verb, string url, HttpPost.Request.Options reqOptions = null,
            Action<HttpPost.Connection> prepareConnectionHandler = null,
            Action<HttpPost.Request> prepareRequestHandler = null,
            Action<HttpPost.Response> processResponseHandler = null,
            Action<CallErrorHandler> errorHandler = null)
        {
            _Call(null, null, prepareConnectionHandler,
                verb, url, null, reqOptions,
                prepareRequestHandler, processResponseHandler, errorHandler);
        }

        /// <summary>
        /// Uses a connection the caller owns, which is left undisposed here; there is no
        /// connection-preparation callback because the caller can prepare conn directly.
        /// </summary>
        public static void UrlCall(
            HttpPost.Connection conn, 
            string verb, string url, HttpPost.Request.Options reqOptions = null,
            Action<HttpPost.Request> prepareRequestHandler = null,
            Action<HttpPost.Response> processResponseHandler = null,
            Action<CallErrorHandler> errorHandler = null)
        {
            _Call(conn, null, null,
                verb, url, null, reqOptions,
                prepareRequestHandler, processResponseHandler, errorHandler);
        }

        /// <summary>
        /// The factory's connection is treated as owned by this call and disposed after it.
        /// </summary>
        public static void UrlCall(
            Func<HttpPost.Connection> createConnectionHandler,
            string verb, string url, HttpPost.Request.Options reqOptions = null,
            Action<HttpPost.Request> prepareRequestHandler = null,
            Action<HttpPost.Response> processResponseHandler = null,
            Action<CallErrorHandler> errorHandler = null)
        {
            _Call(null, createConnectionHandler, null, 
                verb, url, null, reqOptions, 
                prepareRequestHandler, processResponseHandler, errorHandler);
        }

        /// <summary>
        /// The factory receives a new default connection, disposed afterwards, and its request
        /// replaces verb and url; reqOptions is forwarded, but _Call only uses it when it builds
        /// the request from url itself.
        /// </summary>
        public static void RequestCall(
            Func<HttpPost.Connection, HttpPost.Request> createRequestHandler,
            HttpPost.Request.Options reqOptions = null,
            Action<HttpPost.Connection> prepareConnectionHandler = null,
            Action<HttpPost.Request> prepareRequestHandler = null,
            Action<HttpPost.Response> processResponseHandler = null,
            Action<CallErrorHandler> errorHandler = null)
        {
            _Call(
                null, null, prepareConnectionHandler,
                null, null, 
                createRequestHandler, reqOptions, 
                prepareRequestHandler, processResponseHandler, errorHandler);
        }

        /// <summary>
        /// The caller's connection is still passed to prepareConnectionHandler before the request
        /// factory runs, and it is not disposed.
        /// </summary>
        public static void RequestCall(
            HttpPost.Connection conn,
            Func<HttpPost.Connection, HttpPost.Request> createRequestHandler,
            HttpPost.Request.Options reqOptions = null,
            Action<HttpPost.Connection> prepareConnectionHandler = null,
            Action<HttpPost.Request> prepareRequestHandler = null,
            Action<HttpPost.Response> processResponseHandler = null,
            Action<CallErrorHandler> errorHandler = null)
        {
            _Call(
                conn, null, prepareConnectionHandler,
                null, null,
                createRequestHandler, reqOptions,
                prepareRequestHandler, processResponseHandler, errorHandler);
        }

        public static void RequestCall(
            Func<HttpPost.Connection> createConnectionHandler,
            Func<HttpPost.Connection, HttpPost.Request> createRequestHandler,
            HttpPost.Request.Options reqOptions = null,
            Action<HttpPost.Connection> prepareConnectionHandler = null,
            Action<HttpPost.Request> prepareRequestHandler = null,
            Action<HttpPost.Response> processResponseHandler = null,
            Action<CallErrorHandler> errorHandler = null)
        {
            _Call(
                null, createConnectionHandler, prepareConnectionHandler,
                null, null,
                createRequestHandler, reqOptions,
                prepareRequestHandler, processResponseHandler, errorHandler);
        }

        /// <summary>
        /// The connection source is chosen in this order: conn first, then createConnectionHandler,
        /// then a new default Connection. The request source is createRequestHandler first, then
        /// verb and url. When there is no factory and url.IsNotEmpty() is false, an
        /// ArgumentException is thrown; the connection already obtained is still disposed by the
        /// outer finally.
        /// </summary>
        private static void _Call(
            HttpPost.Connection conn, Func<HttpPost.Connection> createConnectionHandler, 
            Action<HttpPost.Connection> prepareConnectionHandler, 
            string verb, string url, Func<HttpPost.Connection, HttpPost.Request> createRequestHandler, HttpPost.Request.Options reqOptions, 
            Action<HttpPost.Request> prepareRequestHandler, 
            Action<HttpPost.Response> processResponseHandler, 
            Action<CallErrorHandler> errorHandler)
        {
            // True only when this method obtained the connection itself, so a connection passed in
            // by the caller outlives the call.
            bool bDisposeConnection = false;
            HttpPost.Connection lConn;

            if (conn != null) { lConn = conn; }
            else if(createConnectionHandler != null) { lConn = createConnectionHandler(); bDisposeConnection = true; }
            else { lConn = new HttpPost.Connection(); bDisposeConnection = true; }

            // Runs before the try, once, whichever of the three sources supplied the connection.
            if(prepareConnectionHandler != null) 
            { 
                prepareConnectionHandler(lConn);
            }

            try
            {
                HttpPost.Request req = null;
                bool bDisposeRequest = true;
                if (createRequestHandler != null) 
                {   
                    req = createRequestHandler(lConn);
                }
                else if (url.IsNotEmpty())
                {
                    req = lConn.CreateRequest(url, verb, reqOptions);
                }
                else
                {
                    throw new ArgumentException("Request creation logic is not provided");
                }

                try
                {
                    if (prepareRequestHandler != null) 
                    { 
                        prepareRequestHandler(req);
                    }

                    // The response is disposed as soon as processResponseHandler returns, so the
                    // callback must read everything it needs inside the call; without a callback
                    // the request is still sent and the response is disposed unread.
                    using (var resp = req.Send())
                    {
                        if (processResponseHandler != null) 
                        {
                            processResponseHandler(resp);
                        }
                    }
                }
                catch (WebException ex)
                {
                    // Only a WebException from preparing, sending or processing reaches here; the
                    // ArgumentException above and any other exception propagate unchanged. If
                    // there is no errorHandler, or it leaves Handled false, throw; rethrows with
                    // the original stack trace.
                    bool bHandled = false;
                    if (errorHandler != null)
                    {
                        CallErrorHandler handler = new CallErrorHandler { Exception = ex };

                        errorHandler(handler);
                        bHandled = handler.Handled;
                    }

                    if (!bHandled) { throw; }
                }
                finally
                {
                    // Runs on success, on a handled error and on a rethrow alike, and before the
                    // outer finally, so the request is released before its connection.
                    if (bDisposeRequest && req != null)
                    {
                        req.Dispose();
                        req = null;
                    }
                }
            }
            finally
            {
                // Disposes only a connection this call obtained; a conn passed in stays open for
                // reuse.
                if (bDisposeConnection && lConn != null)
                {
                    lConn.Dispose();
                    lConn = null;
                }
            }
        }

        /// <summary>
        /// Behaves like the matching void overload and returns the value of processResponseHandler,
        /// or the error callback's Result when a WebException is marked handled.
        /// </summary>
        public static TResult UrlCall<TResult>(
            string verb, string url, HttpPost.Request.Options reqOptions = null,
            Action<HttpPost.Connection> prepareConnectionHandler = null,
            Action<HttpPost.Request> prepareRequestHandler = null,
            Func<HttpPost.Response, TResult> processResponseHandler = null,
            Action<CallErrorHandler<TResult>> errorHandler = null)
        {
            return _CallWithResult(null, null, prepareConnectionHandler,
                verb, url, null, reqOptions,
                prepareRequestHandler, processResponseHandler, errorHandler);
        }

        public static TResult UrlCall<TResult>(
            HttpPost.Connection conn,
            string verb, string url, HttpPost.Request.Options reqOptions = null,
            Action<HttpPost.Request> prepareRequestHandler = null,
            Func<HttpPost.Response, TResult> processResponseHandler = null,
            Action<CallErrorHandler<TResult>> errorHandler = null)
        {
            return _CallWithResult(conn, null, null,
                verb, url, null, reqOptions,
                prepareRequestHandler, processResponseHandler, errorHandler);
        }

        public static TResult UrlCall<TResult>(
            Func<HttpPost.Connection> createConnectionHandler,
            string verb, string url, HttpPost.Request.Options reqOptions = null,
            Action<HttpPost.Request> prepareRequestHandler = null,
            Func<HttpPost.Response, TResult> processResponseHandler = null,
            Action<CallErrorHandler<TResult>> errorHandler = null)
        {
            return _CallWithResult(null, createConnectionHandler, null,
                 verb, url, null, reqOptions,
                 prepareRequestHandler, processResponseHandler, errorHandler);
        }

        public static TResult RequestCall<TResult>(
            Func<HttpPost.Connection, HttpPost.Request> createRequestHandler,
            HttpPost.Request.Options reqOptions = null,
            Action<HttpPost.Connection> prepareConnectionHandler = null,
            Action<HttpPost.Request> prepareRequestHandler = null,
            Func<HttpPost.Response, TResult> processResponseHandler = null,
            Action<CallErrorHandler<TResult>> errorHandler = null)
        {
            return _CallWithResult(
                null, null, prepareConnectionHandler,
                null, null,
                createRequestHandler, reqOptions,
                prepareRequestHandler, processResponseHandler, errorHandler);
        }

        public static TResult RequestCall<TResult>(
            HttpPost.Connection conn,
            Func<HttpPost.Connection, HttpPost.Request> createRequestHandler,
            HttpPost.Request.Options reqOptions = null,
            Action<HttpPost.Request> prepareRequestHandler = null,
            Func<HttpPost.Response, TResult> processResponseHandler = null,
            Action<CallErrorHandler<TResult>> errorHandler = null)
        {
            return _CallWithResult<TResult>(
                conn, null, null,
                null, null,
                createRequestHandler, reqOptions,
                prepareRequestHandler, processResponseHandler, errorHandler);
        }

        public static TResult RequestCall<TResult>(
            Func<HttpPost.Connection> createConnectionHandler,
            Func<HttpPost.Connection, HttpPost.Request> createRequestHandler,
            HttpPost.Request.Options reqOptions = null,
            Action<HttpPost.Request> prepareRequestHandler = null,
            Func<HttpPost.Response, TResult> processResponseHandler = null,
            Action<CallErrorHandler<TResult>> errorHandler = null)
        {
            return _CallWithResult<TResult>(
                null, createConnectionHandler, null,
                null, null,
                createRequestHandler, reqOptions,
                prepareRequestHandler, processResponseHandler, errorHandler);
        }

        /// <summary>
        /// Adapts the typed callbacks to _Call through closures that write tres. For example, a
        /// response callback returning 42 makes tres 42, which is returned. On a WebException the
        /// typed handler gets a fresh CallErrorHandler&lt;TResult&gt;; its Handled is copied back
        /// so _Call can decide whether to rethrow, and its Result becomes tres. With no
        /// errorHandler, Handled stays false and the exception is rethrown.
        /// </summary>
        private static TResult _CallWithResult<TResult>(
            HttpPost.Connection conn, Func<HttpPost.Connection> createConnectionHandler,
            Action<HttpPost.Connection> prepareConnectionHandler,
            string verb, string url, Func<HttpPost.Connection, HttpPost.Request> createRequestHandler, HttpPost.Request.Options reqOptions,
            Action<HttpPost.Request> prepareRequestHandler,
            Func<HttpPost.Response, TResult> processResponseHandler,
            Action<CallErrorHandler<TResult>> errorHandler)
        {
            // Remains default(TResult) when there is no response callback, such as null for a
            // reference type or 0 for int.
            TResult tres = default(TResult);
            _Call(
                conn, createConnectionHandler, prepareConnectionHandler,
                verb, url, createRequestHandler, reqOptions,
                prepareRequestHandler, ((resp) => { if (processResponseHandler != null) { tres = processResponseHandler(resp); } }),
                ((ceh) => { 
                    if (errorHandler != null) 
                    {
                        CallErrorHandler<TResult> _ceh = new CallErrorHandler<TResult>{ Exception = ceh.Exception };
                        errorHandler(_ceh);
                        ceh.Handled = _ceh.Handled;
                        tres = _ceh.Result;
                    }
                }));

            return tres;
        }
    }
}
