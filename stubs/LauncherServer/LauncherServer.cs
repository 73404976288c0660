// Stand-in for the two servers the launcher talks to, which can't be had here: the game's web host
// (launcher config, manifest, game zips, artwork), served as plain files from a folder, and the Wix
// site's licence functions (activation, refresh, deactivation, session creation), which refuse every
// key, token and session, always. It listens on 127.0.0.1 only.
// Usage: LauncherServer <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DraroVik.NoblesLauncher.Stubs
{
    public sealed class LauncherServer : IDisposable
    {
        private const string Refusal =
            "{\"success\": false, \"message\": \"This licence server is a stand-in: it refuses every key, token and session.\"}";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public LauncherServer(int port, string folder)
        {
            _folder = Path.GetFullPath(folder);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: LauncherServer <port> <folder>");
                Environment.Exit(2);
            }

            using (new LauncherServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Stand-in launcher server on http://127.0.0.1:" + args[0] + "/, serving " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;

                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // Closed.
                }

                try
                {
                    Respond(context);
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("Request failed: " + exception.Message);
                }
            }
        }

        private void Respond(HttpListenerContext context)
        {
            using (HttpListenerResponse response = context.Response)
            {
                byte[] body;

                if (context.Request.HttpMethod == "POST")
                {
                    response.ContentType = "application/json";
                    body = Encoding.UTF8.GetBytes(Refusal);
                }
                else
                {
                    string relativePath = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                    string path = Path.Combine(_folder, relativePath);

                    if (File.Exists(path))
                    {
                        body = File.ReadAllBytes(path);
                    }
                    else
                    {
                        response.StatusCode = 404;
                        body = Encoding.UTF8.GetBytes("Not found: /" + relativePath);
                    }
                }

                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }
    }
}
