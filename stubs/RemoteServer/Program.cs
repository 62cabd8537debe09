// Stand-in for the maker's remote server (UpdateServerUrl / OnlineLicenseUrl in settings.json),
// which cannot be had. Listens on 127.0.0.1 only.
//   <any path>license.php  -> {"status":"none"} (no licence: it always refuses, it issues none)
//   POST /sync.php         -> appends the posted body as one line to <folder>/sync.log, {"status":"ok"}
//   GET  /<file>           -> the file from <folder> (version.json, update packages)
//   anything else          -> 404
// Usage: dotnet run --project stubs/RemoteServer -- <port> <folder>
using System.Net;
using System.Text;

if (args.Length < 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("用法: RemoteServer <port> <folder>");
    return 2;
}

string root = Path.GetFullPath(args[1]);
Directory.CreateDirectory(root);
string syncLog = Path.Combine(root, "sync.log");
object syncLock = new object();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"RemoteServer 已启动: http://127.0.0.1:{port}/ 目录 {root}");
Console.Out.Flush();

while (true)
{
    HttpListenerContext ctx;
    try { ctx = await listener.GetContextAsync(); }
    catch (HttpListenerException) { break; }
    catch (ObjectDisposedException) { break; }
    _ = Task.Run(() => Handle(ctx));
}
return 0;

void Handle(HttpListenerContext ctx)
{
    var req = ctx.Request;
    var res = ctx.Response;
    string path = req.Url?.AbsolutePath ?? "/";
    int status = 200;
    try
    {
        string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/')));
        if (path.EndsWith("license.php", StringComparison.OrdinalIgnoreCase))
        {
            // 授权服务替身：永远拒绝（无授权）
            WriteText(res, 200, "{\"status\":\"none\"}", "application/json");
        }
        else if (path.Equals("/sync.php", StringComparison.OrdinalIgnoreCase) && req.HttpMethod == "POST")
        {
            string body;
            using (var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8))
                body = reader.ReadToEnd();
            // 一条记录一行
            string line = body.Replace("\r", " ").Replace("\n", " ");
            lock (syncLock)
                File.AppendAllText(syncLog, line + "\n", new UTF8Encoding(false));
            WriteText(res, 200, "{\"status\":\"ok\"}", "application/json");
        }
        // 只提供目录内的文件
        else if ((req.HttpMethod == "GET" || req.HttpMethod == "HEAD")
                 && file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file))
        {
            byte[] data = File.ReadAllBytes(file);
            res.StatusCode = 200;
            res.ContentType = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? "application/json; charset=utf-8" : "application/octet-stream";
            res.ContentLength64 = data.Length;
            if (req.HttpMethod == "GET")
                res.OutputStream.Write(data, 0, data.Length);
        }
        else
        {
            status = 404;
            WriteText(res, 404, "not found", "text/plain");
        }
    }
    catch (Exception ex)
    {
        status = 500;
        Console.Error.WriteLine($"{req.HttpMethod} {path}: {ex.Message}");
        try { res.StatusCode = 500; } catch { }
    }
    finally
    {
        try { res.Close(); } catch { }
    }
    Console.WriteLine($"{req.HttpMethod} {req.Url?.PathAndQuery} -> {status}");
}

static void WriteText(HttpListenerResponse res, int code, string text, string type)
{
    byte[] data = Encoding.UTF8.GetBytes(text);
    res.StatusCode = code;
    res.ContentType = type + "; charset=utf-8";
    res.ContentLength64 = data.Length;
    res.OutputStream.Write(data, 0, data.Length);
}
