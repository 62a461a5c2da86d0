/*
 * STAND-IN, not part of the program: a local licence server and update server for runs and tests,
 * listening on http://127.0.0.1:<port>/ (default 5087).
 *   POST /license        licence function for SupabaseLicenseClient. It always refuses: activation
 *                        fails with a plain message, validation answers not valid, deactivation is
 *                        refused. It never issues a token.
 *   GET  /update/latest  update manifest for UpdateService (version, url, sha256, releaseNotes) of
 *                        the file given on the command line, hashed here.
 *   GET  /update/file    that file.
 * Usage: dotnet run --project stubs/StandInServers -- [port] [update-file] [version, default 99.0.0]
 * Point the program at it with LANDENIA_LICENSE_URL=http://127.0.0.1:5087/license and
 * LANDENIA_UPDATE_URL=http://127.0.0.1:5087/update/latest.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5087;
var updateFile = args.Length > 1 ? Path.GetFullPath(args[1]) : null;
var version = args.Length > 2 ? args[2] : "99.0.0";
var prefix = $"http://127.0.0.1:{port}/";
var sha256 = updateFile is null ? null : Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(updateFile)));

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Stand-in servers on {prefix} (licence: {prefix}license, update: {prefix}update/latest{(updateFile is null ? ", no update file" : $" -> {updateFile} {version}")})");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var response = context.Response;
    try
    {
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        Console.WriteLine($"{request.HttpMethod} {path}");
        if (request.HttpMethod == "POST" && path == "/license")
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var action = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement
                .TryGetProperty("action", out var a) ? a.GetString() : null;
            object reply = action switch
            {
                "activate" => new { success = false, message = "Activation refused: this is the stand-in licence server, it issues no licences.", activeDevices = 0, maxDevices = 0 },
                "validate" => new { valid = false },
                "deactivate" => new { success = false, message = "No activation to release on the stand-in licence server." },
                _ => new { success = false, message = "Unknown action." },
            };
            await WriteAsync(response, 200, "application/json", JsonSerializer.SerializeToUtf8Bytes(reply));
        }
        else if (request.HttpMethod == "GET" && path == "/update/latest" && updateFile is not null)
        {
            var manifest = new
            {
                version,
                url = $"{prefix}update/file",
                sha256,
                signature = "",
                mandatory = false,
                releaseNotes = $"Stand-in release {version} ({Path.GetFileName(updateFile)}).",
            };
            await WriteAsync(response, 200, "application/json", JsonSerializer.SerializeToUtf8Bytes(manifest));
        }
        else if (request.HttpMethod == "GET" && path == "/update/file" && updateFile is not null)
        {
            await WriteAsync(response, 200, "application/octet-stream", await File.ReadAllBytesAsync(updateFile));
        }
        else
        {
            await WriteAsync(response, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error: {ex.Message}");
        try { await WriteAsync(response, 400, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch { }
    }
}

static async Task WriteAsync(HttpListenerResponse response, int status, string contentType, byte[] body)
{
    response.StatusCode = status;
    response.ContentType = contentType;
    response.ContentLength64 = body.Length;
    await response.OutputStream.WriteAsync(body);
    response.Close();
}
