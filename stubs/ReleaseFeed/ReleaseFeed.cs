// Stand-in for the launcher's release feed, an outside server this project does not hold.
// It serves the build zips kept in one folder on 127.0.0.1: GET /latest answers the newest zip
// (by its write time) as {"tag": its name without .zip, "zip": "builds/<file>"}, or 404 while the
// folder has none; GET /builds/<file> sends that zip.
// Start: mono ReleaseFeed.exe FOLDER [PORT], 27890 by default.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

public sealed class ReleaseFeed : IDisposable
{
    [DataContract]
    private sealed class Release
    {
        [DataMember(Name = "tag")] public string Tag;
        [DataMember(Name = "zip")] public string Zip;
    }

    private readonly string _folder;
    private readonly HttpListener _listener = new HttpListener();

    public ReleaseFeed(string folder, int port)
    {
        _folder = folder;
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _listener.Start();
        Task.Run(() => Serve());
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = _listener.GetContext(); }
            catch (Exception) { return; }   // stopped
            using (var response = context.Response)
            {
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                var newest = new DirectoryInfo(_folder).GetFiles("*.zip")
                    .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                var file = Path.Combine(_folder, Path.GetFileName(path));
                if (path == "/latest" && newest != null)
                {
                    response.ContentType = "application/json";
                    new DataContractJsonSerializer(typeof(Release)).WriteObject(response.OutputStream, new Release
                    {
                        Tag = Path.GetFileNameWithoutExtension(newest.Name),
                        Zip = "builds/" + newest.Name
                    });
                }
                else if (path.StartsWith("/builds/") && File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                    response.StatusCode = 404;
            }
        }
    }

    public void Dispose() { _listener.Close(); }

    public static void Main(string[] args)
    {
        int port = args.Length > 1 ? int.Parse(args[1]) : 27890;
        using (new ReleaseFeed(args[0], port))
        {
            Console.WriteLine("Serving the builds in " + args[0] + " at http://127.0.0.1:" + port + "/latest");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
