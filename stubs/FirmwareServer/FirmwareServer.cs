// Stand-in for the update server that MOXIFWUpdateManager downloads firmware from, and that MOXI Vista's
// auto-update reads its version, release notes and installer from (files/moxi-vista; it can't be had): a small
// local HTTP server that serves the files of a folder. GET <base>/firmware/{model}/{revision}/latest answers the
// text of files/api/firmware/{model}/{revision}/latest/version.txt, and .../latest/download the bytes of
// .../latest/firmware.bin; any other path is the file of that path under the folder.
// Start: dotnet run --project stubs/FirmwareServer -- [port] [folder]; then MOXI_FIRMWARE_URL=http://127.0.0.1:<port>/api
// and MOXI_UPDATE_URL=http://127.0.0.1:<port>/moxi-vista
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace MoxiStandIn
{
    public sealed class FirmwareServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string folder;
        public string Url { get; }

        public FirmwareServer(int port, string folder)
        {
            this.folder = Path.GetFullPath(folder);
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The folder of files that ships beside this server.</summary>
        public static string DefaultFolder
        {
            get
            {
                for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                {
                    var f = Path.Combine(d.FullName, "stubs", "FirmwareServer", "files");
                    if (Directory.Exists(f)) return f;
                }
                return Path.Combine(AppContext.BaseDirectory, "files");
            }
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(ctx); }
                catch (Exception) { }
                finally { ctx.Response.Close(); }
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            var path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).Trim('/');
            if (path.EndsWith("/latest")) path += "/version.txt";
            else if (path.EndsWith("/latest/download")) path = path.Substring(0, path.Length - "download".Length) + "firmware.bin";
            var file = Path.GetFullPath(Path.Combine(folder, path));
            if (!file.StartsWith(folder) || !File.Exists(file))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            var bytes = File.ReadAllBytes(file);
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            var folder = args.Length > 1 ? args[1] : DefaultFolder;
            using var server = new FirmwareServer(port, folder);
            Console.WriteLine($"Serving {folder} at {server.Url}; set MOXI_FIRMWARE_URL={server.Url}api");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
