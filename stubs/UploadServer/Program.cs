// Stand-in for the upload server that EnviromentSendConsole posts to: it prints every field of
// each form-encoded POST as Key::Value and answers 200, until it is stopped.
using System;
using System.IO;
using System.Net;
using System.Web;

namespace UploadServer
{
    class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    var fields = HttpUtility.ParseQueryString(reader.ReadToEnd());
                    foreach (string key in fields)
                    {
                        Console.WriteLine(key + "::" + fields[key]);
                    }
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
