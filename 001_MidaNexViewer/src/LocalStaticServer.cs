/*
 * Serves the files of one folder over HTTP on a loopback port so the embedded browser can load
 * them. The constructor picks the port and registers the listener prefix. Start opens the listener
 * and runs an accept loop on the thread pool, which hands each request to Serve on its own task.
 * Serve maps the URL path to a file under the root and sends the whole file, or a 404. Dispose
 * cancels the token and stops the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace MidaNex.Viewer;

internal sealed class LocalStaticServer : IDisposable
{
    private readonly string _root;
    private readonly HttpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    public int Port { get; }

    public LocalStaticServer(string root)
    {
        _root = root;
        // The port is fixed before the prefix is built, so the registered prefix and the URL that
        // Start returns agree.
        Port = GetFreePort();
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
    }

    public string Start()
    {
        _listener.Start();
        // The returned base URL ends in a slash; callers append a relative path to it.
        _loop = Task.Run(ListenLoop);
        return $"http://127.0.0.1:{Port}/";
    }

    private async Task ListenLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                continue;
            }

            // Requests are not awaited, so a slow file read does not hold up the next accept.
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        try
        {
            // A request for "/preview/app%20x.js" becomes "preview/app x.js"; the bare root
            // becomes empty and is mapped to the default page.
            var path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.TrimStart('/'));
            if (string.IsNullOrEmpty(path))
            {
                path = "preview/index.html";
            }

            // GetFullPath collapses ".." segments, so the root check below runs on the resolved
            // path. With root C:\x, "preview/../../y" resolves to C:\y and is refused.
            var full = Path.GetFullPath(Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar)));
            // The resolved path must stay under the root folder, taken with its trailing separator so
            // a sibling whose name begins with the root's does not pass; a request that climbs out
            // with ".." gets the same 404 as a missing file.
            if (!full.StartsWith(Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }

            // The whole file is read into memory, and the content length is taken from that
            // buffer.
            var bytes = File.ReadAllBytes(full);
            ctx.Response.ContentType = Mime(full);
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.AddHeader("Access-Control-Allow-Origin", "*");
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch
        {
            // A failure partway through aborts the connection; Abort is itself guarded, because
            // the response may already be closed.
            try { ctx.Response.Abort(); } catch { }
        }
    }

    private static string Mime(string path)
    {
        // The extension is lowercased, so ".GLB" gets the same type as ".glb".
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json",
            ".glb" => "model/gltf-binary",
            ".gltf" => "model/gltf+json",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => "application/octet-stream",
        };
    }

    private static int GetFreePort()
    {
        // Port 0 lets the OS choose an unused port. The listener is stopped right away so
        // HttpListener can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Cancelling before Stop means the exception from the pending GetContextAsync reaches the
        // filtered catch and breaks the loop, rather than hitting the catch that continues.
        _cts.Cancel();
        try { _listener.Stop(); } catch { }
        _listener.Close();
        _cts.Dispose();
    }
}
