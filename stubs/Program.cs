using System;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// ここにない外部サーバーのスタンドインを起動する。
    /// Starts a stand-in for a server that is not on this machine:
    ///   mono Stubs.exe transfer PORT CODE COUNTRIES
    ///   mono Stubs.exe sharepoint PORT [USER PASSWORD]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            StubServer server = null;
            if (args.Length == 4 && args[0] == "transfer")
            {
                server = new TransferPermitServer(int.Parse(args[1]), args[2], args[3].Split(','));
            }
            else if ((args.Length == 2 || args.Length == 4) && args[0] == "sharepoint")
            {
                server = new SharePointServer(int.Parse(args[1]), args.Length == 4 ? args[2] : null, args.Length == 4 ? args[3] : null);
            }
            if (server == null)
            {
                Console.Error.WriteLine("usage: Stubs.exe transfer PORT CODE COUNTRIES | sharepoint PORT [USER PASSWORD]");
                return 2;
            }
            Console.WriteLine($"{args[0]} stand-in listening on http://127.0.0.1:{args[1]}/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>
    /// 127.0.0.1 の HttpListener で要求を一つずつ処理する。
    /// Serves one request at a time on an HttpListener bound to 127.0.0.1.
    /// </summary>
    public abstract class StubServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private int requestCount;

        protected StubServer(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // 受けた要求の数 / How many requests have reached the server.
        public int RequestCount => requestCount;

        protected abstract void Handle(HttpListenerRequest request, HttpListenerResponse response);

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Interlocked.Increment(ref requestCount);
                HttpListenerResponse response = context.Response;
                Handle(context.Request, response);
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.RawUrl} -> {response.StatusCode} {response.StatusDescription}");
                // Dispose ではなく Close: Mono の Dispose は keep-alive の接続まで切る
                // Close, not Dispose: Mono's Dispose also cuts the keep-alive connection.
                response.Close();
            }
        }

        protected static void Reply(HttpListenerResponse response, int statusCode, string statusDescription, byte[] body)
        {
            response.StatusCode = statusCode;
            response.StatusDescription = statusDescription;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        protected static void Reply(HttpListenerResponse response, int statusCode, string statusDescription, string body)
        {
            Reply(response, statusCode, statusDescription, Encoding.UTF8.GetBytes(body));
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
