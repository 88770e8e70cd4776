// Stand-in for the public servers that the program talks to and that can't be reached here: the
// speed-test server (GET /__down?bytes=N sends N bytes, POST /__up answers with the length of the
// body it read) and the release feed in the shape of GitHub's releases/latest answer, made from the
// installers named <version>.exe in a folder (GET /releases/latest, GET /download/<file>).
// Usage: PublicServers <port> [installer folder]. It listens on 127.0.0.1 only.
using System.Net;
using System.Text;
using System.Text.Json;

int port = int.Parse(args[0]);
string folder = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();
string baseUrl = $"http://127.0.0.1:{port}/";

using var listener = new HttpListener();
listener.Prefixes.Add(baseUrl);
listener.Start();
// The line tells whoever started the program that it is ready.
Console.WriteLine($"Ouvindo em {baseUrl}");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

void Serve(HttpListenerContext context)
{
    HttpListenerRequest request = context.Request;
    HttpListenerResponse response = context.Response;
    string path = request.Url!.AbsolutePath;
    var buffer = new byte[64 * 1024];

    try
    {
        if (request.HttpMethod == "GET" && path == "/__down")
        {
            long bytes = long.Parse(request.QueryString["bytes"] ?? "0");
            response.ContentLength64 = bytes;
            for (long sent = 0; sent < bytes; sent += buffer.Length)
            {
                response.OutputStream.Write(buffer, 0, (int)Math.Min(buffer.Length, bytes - sent));
            }
        }
        else if (request.HttpMethod == "POST" && path == "/__up")
        {
            long length = 0;
            int read;
            while ((read = request.InputStream.Read(buffer)) > 0)
            {
                length += read;
            }

            Write(response, length.ToString());
        }
        else if (request.HttpMethod == "GET" && path == "/releases/latest")
        {
            // The highest <version>.exe in the folder is the latest release.
            var latest = Directory.GetFiles(folder, "*.exe")
                .Select(f => (Name: Path.GetFileName(f), Version: Version.TryParse(Path.GetFileNameWithoutExtension(f), out Version? v) ? v : null))
                .Where(r => r.Version is not null)
                .MaxBy(r => r.Version);

            if (latest.Name is null)
            {
                response.StatusCode = 404;
            }
            else
            {
                Write(response, JsonSerializer.Serialize(new
                {
                    tag_name = $"v{latest.Version}",
                    assets = new[] { new { name = latest.Name, browser_download_url = $"{baseUrl}download/{latest.Name}" } },
                }));
            }
        }
        else if (request.HttpMethod == "GET" && path.StartsWith("/download/") && File.Exists(Path.Combine(folder, Path.GetFileName(path))))
        {
            byte[] file = File.ReadAllBytes(Path.Combine(folder, Path.GetFileName(path)));
            response.ContentLength64 = file.Length;
            response.OutputStream.Write(file);
        }
        else
        {
            response.StatusCode = 404;
        }
    }
    finally
    {
        response.Close();
    }
}

static void Write(HttpListenerResponse response, string text)
{
    byte[] body = Encoding.UTF8.GetBytes(text);
    response.ContentLength64 = body.Length;
    response.OutputStream.Write(body);
}
