/*
 * Stand-in for LiteShot's update server, which Updater.cs asks for the latest release.
 * GET /v1/latest?channel=<channel> answers {"payload":"<JSON text>","signature":"<base64>"}: the
 * payload names the product, version, notes, publish time and one "portable" file (name, size and
 * SHA-256 of --file, taken at start), and is signed with ECDSA P-256 / SHA-256 in IEEE P1363 form
 * (r||s) by stubs/update-private-key.pem, embedded in this program; the app embeds the matching
 * update-public-key.pem. Another channel gets 404. GET /v1/download/<version>/<name> serves the
 * release file as it is on disk at that moment, so a file changed after start is refused by the
 * app's own size and hash checks.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace LiteShot.Stubs;

internal sealed class UpdateStub : StandIn
{
    readonly string version, file, channel;

    /// <summary>The signed envelope, made once at start.</summary>
    readonly byte[] latest;

    UpdateStub(int port, string version, string file, string? notes, string? channel) : base(port)
    {
        this.version = version;
        this.file = file;
        this.channel = string.IsNullOrWhiteSpace(channel) ? "stable" : channel!;

        var bytes = File.ReadAllBytes(file);
        using var sha = SHA256.Create();
        var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["product"] = "LiteShot",
            ["version"] = version,
            ["notes"] = notes,
            ["published"] = File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["files"] = new[]
            {
                new { kind = "portable", name = Path.GetFileName(file), size = bytes.LongLength, sha256 = string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2"))) },
            },
        }, Plain);
        latest = JsonSerializer.SerializeToUtf8Bytes(new { payload, signature = Convert.ToBase64String(Sign(payload)) }, Plain);
    }

    /// <summary>Starts on 127.0.0.1:port (0 = a free port), offering file as release version on channel (default stable).</summary>
    public static UpdateStub Start(int port, string version, string file, string? notes = null, string? channel = null)
    {
        var stub = new UpdateStub(port, version, file, notes, channel);
        stub.Listen();
        return stub;
    }

    /// <summary>ECDSA over the payload's exact UTF-8 bytes with the embedded private key, as r||s.</summary>
    static byte[] Sign(string payload)
    {
        using var pem = typeof(UpdateStub).Assembly.GetManifestResourceStream("LiteShot.Stubs.update-private-key.pem")
            ?? throw new InvalidOperationException("The update signing key isn't embedded.");
        var key = new PemReader(new StreamReader(pem)).ReadObject() switch
        {
            AsymmetricCipherKeyPair pair => pair.Private,
            AsymmetricKeyParameter single => single,
            _ => throw new InvalidOperationException("The update signing key can't be read."),
        };
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, key);
        var data = Encoding.UTF8.GetBytes(payload);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var parts = request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (request.HttpMethod != "GET")
            Json(response, 405, new { error = "Method not allowed" });
        else if (parts is ["v1", "latest"])
        {
            if ((request.QueryString["channel"] ?? "stable") == channel)
                Bytes(response, 200, "application/json; charset=utf-8", latest);
            else
                Json(response, 404, new { error = "No release on that channel" });
        }
        else if (parts is ["v1", "download", var v, var name] && v == version && name == Path.GetFileName(file) && File.Exists(file))
            Bytes(response, 200, "application/octet-stream", File.ReadAllBytes(file));
        else
            Json(response, 404, new { error = "Not found" });
    }
}
