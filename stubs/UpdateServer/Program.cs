// Replacement of the maker's update server, which can't be had here. Every answer is computed from
// the data folder and the request:
//   GET  /api/packages/{productCode}   the product's entry of manifest.json (name, version, deps)
//   POST /api/locate                   the Download posted, with Uri, Format and Version filled
//   GET  /api/files/{code}/{version}/{name}   a package file; a folder is served zipped as name.zip
// The data folder holds manifest.json and packages/{productCode}/{version}/{file or folder}.
// Usage: UpdateServer.exe <host:port> <data folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaDor.UpdateServer
{
    public static class Program
    {
        private static readonly string[] installers = { ".msi", ".exe" };
        private static readonly string[] noInstallers = { ".zip", ".ps1" };

        public static int Main(string[] args)
        {
            if (args.Length != 2 || !Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("Usage: UpdateServer.exe <host:port> <data folder>");
                return 2;
            }
            string root = "http://" + args[0] + "/api/";
            string data = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            Console.WriteLine("Listening on " + root + " serving " + data);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context, root, data);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + context.Response.StatusCode);
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context, string root, string data)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.Substring("/api/".Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (request.HttpMethod == "GET" && path.Length == 2 && path[0] == "packages")
            {
                var manifest = JArray.Parse(File.ReadAllText(Path.Combine(data, "manifest.json")));
                var product = manifest.FirstOrDefault(p => (string)p["Name"] == path[1]);
                Send(context.Response, product?.ToString(Formatting.None));
            }
            else if (request.HttpMethod == "POST" && path.Length == 1 && path[0] == "locate")
            {
                JObject download;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    download = JObject.Parse(reader.ReadToEnd());
                }
                Send(context.Response, Locate(download, root, data)?.ToString(Formatting.None));
            }
            else if (request.HttpMethod == "GET" && path.Length == 4 && path[0] == "files" && !path.Contains(".."))
            {
                SendFile(context.Response, Path.Combine(data, "packages", path[1], path[2], path[3]));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        /// <summary>
        /// The newest package of the product at or above the version asked for (any when none is
        /// asked for); a zip or ps1 when installers are to be avoided, else an msi or exe first.
        /// </summary>
        private static JObject Locate(JObject download, string root, string data)
        {
            string code = (string)download["ProductCode"];
            string wanted = (string)download["Version"];
            bool avoidInstaller = (bool?)download["AvoidInstaller"] ?? false;
            var productDir = new DirectoryInfo(Path.Combine(data, "packages", code ?? string.Empty));
            if (code == null || code.Contains("..") || !productDir.Exists)
            {
                return null;
            }
            var found = productDir.GetDirectories()
                .Where(v => string.IsNullOrEmpty(wanted) || Compare(v.Name, wanted) >= 0)
                .SelectMany(v => v.GetFileSystemInfos().Select(f => new
                {
                    Version = v.Name,
                    Name = f is DirectoryInfo ? f.Name + ".zip" : f.Name,
                    Format = f is DirectoryInfo ? ".zip" : f.Extension.ToLowerInvariant(),
                }))
                .Where(p => noInstallers.Contains(p.Format) || (!avoidInstaller && installers.Contains(p.Format)))
                .OrderByDescending(p => p.Version, Comparer<string>.Create(Compare))
                .ThenByDescending(p => !avoidInstaller && installers.Contains(p.Format))
                .FirstOrDefault();
            if (found == null)
            {
                return null;
            }
            download["Version"] = found.Version;
            download["Format"] = found.Format.Substring(1);
            download["Uri"] = root + "files/" + Uri.EscapeDataString(code) + "/" + Uri.EscapeDataString(found.Version) + "/" + Uri.EscapeDataString(found.Name);
            return download;
        }

        /// <summary>
        /// Compares dotted versions numerically, part by part.
        /// </summary>
        private static int Compare(string left, string right)
        {
            var a = left.Split('.', '-');
            var b = right.Split('.', '-');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int.TryParse(i < a.Length ? a[i] : "0", out int x);
                int.TryParse(i < b.Length ? b[i] : "0", out int y);
                if (x != y)
                {
                    return x.CompareTo(y);
                }
            }
            return 0;
        }

        private static void Send(HttpListenerResponse response, string json)
        {
            if (json == null)
            {
                response.StatusCode = 404;
                return;
            }
            response.ContentType = "application/json";
            Write(response, Encoding.UTF8.GetBytes(json));
        }

        private static void SendFile(HttpListenerResponse response, string file)
        {
            string folder = file.EndsWith(".zip") ? file.Substring(0, file.Length - 4) : null;
            if (File.Exists(file))
            {
                Write(response, File.ReadAllBytes(file));
            }
            else if (Directory.Exists(folder))
            {
                using (var zip = new MemoryStream())
                {
                    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                    {
                        foreach (var entry in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                        {
                            using (var stream = archive.CreateEntry(entry.Substring(folder.Length + 1).Replace('\\', '/')).Open())
                            {
                                stream.Write(File.ReadAllBytes(entry), 0, (int)new FileInfo(entry).Length);
                            }
                        }
                    }
                    Write(response, zip.ToArray());
                }
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        private static void Write(HttpListenerResponse response, byte[] body)
        {
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
