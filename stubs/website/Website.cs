// Stand-in for the nodes website: serves the folder data/ beside it over HTTP or HTTPS at the listening prefix given
// as its argument. /node-compatibility.txt gives that file, /index.php?file=<path> the file at <path> under data/,
// and a missing file gives 404.
using System;
using System.IO;
using System.Net;

namespace Website
{
    class Website
    {
        static void Main(string[] args)
        {
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Serving " + root + " at " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Uri url = context.Request.Url;
                string path = url.AbsolutePath == "/index.php" ? context.Request.QueryString["file"] ?? "" : url.AbsolutePath;
                string file = Path.Combine(root, path.TrimStart('/'));
                Console.WriteLine(url.PathAndQuery);
                if (File.Exists(file))
                {
                    byte[] bytes = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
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
