// Stand-in for the file web service and the download server that ClientService talks to;
// not the real server. Usage: FileServer.exe http://127.0.0.1:8731/ FOLDER
// GET NAME answers FOLDER/NAME ("Range: bytes=N-" gives 206 and the bytes from N on).
// POST .../Uploadlen and .../UploadFile keep uploads in FOLDER/Upload.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace FileServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            string upload = Path.Combine(args[1], "Upload");
            Directory.CreateDirectory(upload);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context.Request, context.Response, args[1], upload);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    Console.WriteLine(e.Message);
                }
                context.Response.Close();
            }
        }

        static void Answer(HttpListenerRequest request, HttpListenerResponse response, string folder, string upload)
        {
            string name = Path.GetFileName(Uri.UnescapeDataString(request.Url.AbsolutePath));
            byte[] body;
            if (request.HttpMethod == "GET")
            {
                string file = Path.Combine(folder, name);
                if (!File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }
                body = File.ReadAllBytes(file);
                string range = request.Headers["Range"];
                if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
                {
                    int from = int.Parse(range.Substring(6, range.Length - 7));
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
                    byte[] rest = new byte[body.Length - from];
                    Array.Copy(body, from, rest, 0, rest.Length);
                    body = rest;
                }
            }
            else
            {
                NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                string xml;
                if (name == "Uploadlen")
                {
                    FileInfo file = new FileInfo(Path.Combine(upload, Path.GetFileName(form["FileName"])));
                    xml = "<long xmlns=\"http://tempuri.org/\">" + (file.Exists ? file.Length : 0) + "</long>";
                }
                else if (name == "UploadFile")
                {
                    byte[] data = Convert.FromBase64String(form["Postdata"]);
                    using (FileStream fs = new FileStream(Path.Combine(upload, Path.GetFileName(form["fileName"])), FileMode.Append))
                    {
                        fs.Write(data, 0, data.Length);
                    }
                    xml = "<boolean xmlns=\"http://tempuri.org/\">true</boolean>";
                }
                else
                {
                    response.StatusCode = 404;
                    return;
                }
                body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + xml);
                response.ContentType = "text/xml; charset=utf-8";
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
