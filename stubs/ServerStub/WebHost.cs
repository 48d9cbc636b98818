// Stand-in for the launcher's web host and session server, which can't be had here. It serves a
// content folder over HTTP on 127.0.0.1 (with "Range: bytes=N-" resumes), signs manifests with a
// key pair it makes at start, and hands out and checks sessions the way the launcher expects.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviVo.Services;

namespace ServerStub;

public sealed partial class WebHost : IDisposable
{
    private const string SessionApiPath = "api/launcher/";
    private static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(5);

    private readonly string _contentFolder;
    private readonly HttpListener _listener = new();
    private readonly ECDsa _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ConcurrentDictionary<string, byte> _nonces = new();
    private readonly ConcurrentDictionary<string, byte> _tokens = new();

    public WebHost(string contentFolder)
    {
        _contentFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(contentFolder)) + Path.DirectorySeparatorChar;
    }

    /// <summary>The address the content folder is served at, ending in '/'.</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>The address of the session endpoints (challenge, session, poll).</summary>
    public string SessionApiUrl => BaseUrl + SessionApiPath;

    /// <summary>The manifest signing key, base64 SubjectPublicKeyInfo.</summary>
    public string PublicKey => Convert.ToBase64String(_signingKey.ExportSubjectPublicKeyInfo());

    /// <summary>Starts serving on the port, or on a free one.</summary>
    public void Start(int port = 0)
    {
        if (port == 0)
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public void Dispose()
    {
        _listener.Close();
        _signingKey.Dispose();
    }

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        try
        {
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
            switch (path)
            {
                case SessionApiPath + "challenge":
                    var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
                    _nonces[nonce] = 0;
                    WriteJson(context, new { nonce });
                    break;
                case SessionApiPath + "session":
                    WriteJson(context, AcceptSession(context.Request) ? new { ok = true, token = (string?)NewToken() } : new { ok = false, token = (string?)null });
                    break;
                case SessionApiPath + "poll":
                    var token = context.Request.Headers["Authorization"]?.Replace("Bearer ", string.Empty) ?? string.Empty;
                    // A token is good for one poll, which answers the next one.
                    WriteJson(context, _tokens.TryRemove(token, out _) ? new { ok = true, token = (string?)NewToken() } : new { ok = false, token = (string?)null });
                    break;
                default:
                    ServeFile(context, path);
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Stand-in web host: {ex.Message}");
            context.Response.StatusCode = 500;
        }
        finally
        {
            context.Response.Close();
        }
    }

    private void ServeFile(HttpListenerContext context, string path)
    {
        var fullPath = Path.GetFullPath(Path.Combine(_contentFolder, path));
        byte[] body;
        if (!fullPath.StartsWith(_contentFolder, StringComparison.Ordinal))
        {
            context.Response.StatusCode = 404;
            return;
        }
        if (File.Exists(fullPath))
        {
            body = File.ReadAllBytes(fullPath);
        }
        else if (fullPath.EndsWith(".sig", StringComparison.Ordinal) && File.Exists(fullPath[..^4]))
        {
            // No signature file: sign the file itself, as the real host's signing step would.
            var signature = _signingKey.SignData(File.ReadAllBytes(fullPath[..^4]), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            body = Encoding.ASCII.GetBytes(Convert.ToBase64String(signature));
        }
        else
        {
            context.Response.StatusCode = 404;
            return;
        }

        var range = context.Request.Headers["Range"];
        if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal) && range.EndsWith('-')
            && long.TryParse(range["bytes=".Length..^1], out var from))
        {
            if (from >= body.Length)
            {
                context.Response.StatusCode = 416;
                return;
            }
            context.Response.StatusCode = 206;
            context.Response.Headers["Content-Range"] = $"bytes {from}-{body.Length - 1}/{body.Length}";
            body = body[(int)from..];
        }
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
    }

    // A session needs a nonce this host issued and has not seen used, a recent timestamp, the
    // key's proof over its details, the key's signature over a report that comes with it, and a
    // name that fits the nickname rule.
    private bool AcceptSession(HttpListenerRequest request)
    {
        using var document = JsonDocument.Parse(request.InputStream);
        var root = document.RootElement;
        string? Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var name = Text("name") ?? string.Empty;
        var nonce = Text("nonce") ?? string.Empty;
        var timestamp = root.GetProperty("timestamp").GetInt64();
        var report = Text("report");
        var reportSig = Text("report_sig");
        return _nonces.TryRemove(nonce, out _)
               && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) <= MaxClockSkew.TotalSeconds
               && root.GetProperty("key_version").GetInt32() == SessionService.KeyVersion
               && Text("proof") == Sign(string.Join('\n', name, Text("version"), Text("client"), nonce, timestamp, Text("machine_id")))
               && (report == null ? reportSig == null : reportSig == Sign(report))
               && NicknameRegex().IsMatch(name);
    }

    private static string Sign(string text) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(SessionService.SessionKey, Encoding.UTF8.GetBytes(text)));

    private string NewToken()
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = 0;
        return token;
    }

    private static void WriteJson(HttpListenerContext context, object value)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value);
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
    }

    [GeneratedRegex(@"^[A-Za-z0-9_\[\]\.\$\(\)@=]{3,24}$")]
    private static partial Regex NicknameRegex();
}
