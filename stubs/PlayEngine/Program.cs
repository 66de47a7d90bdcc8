// Stand-in for the playback helper that drives the speech engine. It makes no sound: each POST to
// /api/play is appended as one line to PlayEngine.log in the working directory and printed.
// Run as PlayEngine64.exe it listens on 35741, otherwise on 35740.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace PlayEngine
{
    public static class Program
    {
        public static void Main()
        {
            var exeName = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);
            var port = exeName == "PlayEngine64" ? 35741 : 35740;
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("{0}: listening on 127.0.0.1:{1}", exeName, port);
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/play")
                {
                    string json;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        json = reader.ReadToEnd().Replace("\r", "").Replace("\n", "");
                    }
                    File.AppendAllText("PlayEngine.log", json + Environment.NewLine);
                    Console.WriteLine(json);
                    context.Response.StatusCode = 200;
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
