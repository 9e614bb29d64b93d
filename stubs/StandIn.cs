/*
 * What every stand-in shares: an HttpListener on 127.0.0.1 only, one task per request, and small
 * helpers for reading a body and answering with JSON or bytes. A stand-in is started with its own
 * static Start (port 0 picks a free loopback port, for tests) and stopped with Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LiteShot.Stubs;

internal abstract class StandIn : IDisposable
{
    readonly HttpListener listener = new();

    /// <summary>Where requests are written to when set; the console program sets it to stdout.</summary>
    public static TextWriter? Log { get; set; }

    public int Port { get; }

    /// <summary>http://127.0.0.1:port, without a trailing slash.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    protected StandIn(int port)
    {
        Port = port == 0 ? FreePort() : port;
        listener.Prefixes.Add(BaseUrl + "/");
    }

    /// <summary>Starts listening; the subclasses' Start calls it once they are set up.</summary>
    protected void Listen()
    {
        listener.Start();
        _ = Task.Run(Loop);
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try { Handle(context.Request, response); }
        catch (Exception ex)
        {
            try { Json(response, 500, new { error = ex.Message }); } catch { }
        }
        finally
        {
            Log?.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> {response.StatusCode}");
            try { response.Close(); } catch { }
        }
    }

    /// <summary>Answers one request; an exception becomes a 500 with its message.</summary>
    protected abstract void Handle(HttpListenerRequest request, HttpListenerResponse response);

    protected static byte[] ReadBody(HttpListenerRequest request)
    {
        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>Writes quotes and non-ASCII as they are, so answers read plainly in curl.</summary>
    protected static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    protected static void Json(HttpListenerResponse response, int status, object body) =>
        Bytes(response, status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(body, Plain));

    protected static void Bytes(HttpListenerResponse response, int status, string type, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }

    protected static void Empty(HttpListenerResponse response, int status)
    {
        response.StatusCode = status;
        response.ContentLength64 = 0;
    }

    /// <summary>Random letters and digits, for ids.</summary>
    protected static string RandomId(int length)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var bytes = RandomBytes(length);
        var id = new StringBuilder(length);
        foreach (var b in bytes) id.Append(alphabet[b % alphabet.Length]);
        return id.ToString();
    }

    /// <summary>Lowercase hex of that many random bytes, for tokens.</summary>
    protected static string RandomHex(int bytes) =>
        string.Concat(RandomBytes(bytes).Select(b => b.ToString("x2")));

    static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return bytes;
    }

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch { }
        Stopped();
    }

    /// <summary>Releases what a stand-in holds besides the listener.</summary>
    protected virtual void Stopped() { }
}
