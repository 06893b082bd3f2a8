// Stand-in for the BR Helper update server, which can't be had here. It serves a folder on
// 127.0.0.1: the maintenance endpoint answers 503 while the folder holds a file named
// "maintenance", any other path answers the file at that relative path (latest.json, archives)
// or 404. It makes up no manifest of its own.
using System.Net;

namespace BrhLauncher;

sealed class UpdateServer : IDisposable {
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    public UpdateServer(string folder, int port) {
        _folder = Path.GetFullPath(folder);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync() {
        while (_listener.IsListening) {
            HttpListenerContext context;
            try {
                context = await _listener.GetContextAsync();
            } catch (Exception) when (!_listener.IsListening) {
                return;
            }
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
            var file = Path.Combine(_folder, path);
            if (path == "api/v1/downloads/maintenance")
                context.Response.StatusCode = File.Exists(Path.Combine(_folder, "maintenance")) ? 503 : 200;
            else if (File.Exists(file))
                await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
