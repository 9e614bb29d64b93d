/*
 * Tests the app's services without the UI. Uploads run against an in-process loopback server, and
 * so do the AI service's balance calls. OCR runs on pictures drawn here. Update envelopes are
 * signed with P-256 keys made fresh for each test. Tests that change shared state put it back in a
 * finally block. That state is the upload server and API key in AppSettings.Current, the static
 * base URL of the AI service's client, and the PATH and TESSDATA_PREFIX environment variables. The
 * Canned server and FreePort are the shared helpers at the end.
 */
using System.Drawing.Text;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace LiteShot.Tests;

public class ServicesTests
{
    // ------------------------------------------------------------------ uploads

    [Fact]
    public void Uploader_NormalizeAndDescribe_FollowTheLifetimeRules()
    {
        // Lifetimes is a sequence of tuples whose first item is the code. Only the codes are
        // compared here, and in this order.
        Assert.Equal(new[] { "1h", "12h", "24h" }, Uploader.Lifetimes.Select(l => l.Item1));
        // Case and spaces, around or inside the code, don't matter: " 12H " and "1 h" both come
        // back as valid codes.
        Assert.Equal("12h", Uploader.Normalize(" 12H "));
        Assert.Equal("1h", Uploader.Normalize("1 h"));
        // Legacy, unknown and missing values all fall back to a day.
        Assert.Equal("24h", Uploader.Normalize("1d"));
        Assert.Equal("24h", Uploader.Normalize("7d"));
        Assert.Equal("24h", Uploader.Normalize(null));
        // Describe also accepts a code that Normalize would replace: "1d" is described as the day
        // it falls back to.
        Assert.Equal("1 hour", Uploader.Describe("1h"));
        Assert.Equal("12 hours", Uploader.Describe("12h"));
        Assert.Equal("24 hours", Uploader.Describe("1d"));
    }

    [Fact]
    public async Task Uploader_Errors_ReadAsSentencesAndAMissingFileCountsAsDeleted()
    {
        var settings = AppSettings.Current;
        // The server setting is process-wide, so it is saved here and restored in finally for the
        // tests that run after this one.
        var saved = settings.FortefileServer;
        try
        {
            // Each path gives one failure whose message is checked below. Any other path gets an
            // HTML page with status 500.
            using (var server = new Canned(r => r.Url!.AbsolutePath switch
            {
                "/api/upload" => (413, "{\"error\":\"File too large\"}"),
                "/api/files/gone" => (404, "{\"error\":\"Not found\"}"),
                "/api/files/kept" => (403, "{\"error\":\"Wrong delete token\"}"),
                _ => (500, "<html>broken</html>"),
            }))
            {
                // The setting is given with a trailing slash, and the request paths the routes
                // expect still match.
                settings.FortefileServer = server.Url + "/";
                var tooBig = await Assert.ThrowsAnyAsync<Exception>(() => Uploader.UploadAsync([1, 2, 3], "1h", encrypt: true));
                Assert.Equal("The screenshot is too big to upload.", tooBig.Message);

                // A 404 on delete returns normally, because a file that is already gone counts as
                // deleted.
                await Uploader.DeleteAsync(new UploadRecord { Id = "gone", DeleteToken = "t" });
                var refused = await Assert.ThrowsAnyAsync<Exception>(() => Uploader.DeleteAsync(new UploadRecord { Id = "kept", DeleteToken = "t" }));
                Assert.Equal("Wrong delete token.", refused.Message);
                // "other" reaches the default route, so the HTML body can't be read and the
                // message reports only the status code.
                var broken = await Assert.ThrowsAnyAsync<Exception>(() => Uploader.DeleteAsync(new UploadRecord { Id = "other", DeleteToken = "t" }));
                Assert.Equal("fortefile.com answered HTTP 500.", broken.Message);
            }

            // The canned server is already disposed here. FreePort's port has no listener, so the
            // connection is refused and the upload reports the service unreachable.
            settings.FortefileServer = "http://127.0.0.1:" + FreePort();
            var offline = await Assert.ThrowsAnyAsync<Exception>(() => Uploader.UploadAsync([1, 2, 3], "1h", encrypt: false));
            Assert.Equal("Couldn't reach fortefile.com.", offline.Message);
        }
        finally
        {
            settings.FortefileServer = saved;
        }
    }

    // ------------------------------------------------------------------ OCR

    static Bitmap TextImage(params string[] lines)
    {
        // Each line gets 70 px of height, plus 40 px of margin. Two lines give a 180 px picture
        // with text at y = 30 and y = 100. With no lines the picture is a blank 900×40.
        var bmp = new Bitmap(900, 70 * lines.Length + 40);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using var font = new Font(FontFamily.GenericSansSerif, 34, GraphicsUnit.Pixel);
        for (int i = 0; i < lines.Length; i++)
            g.DrawString(lines[i], font, Brushes.Black, 30, 30 + 70 * i);
        return bmp;
    }

    [Fact]
    public async Task Ocr_GroupsWordsIntoLinesInReadingOrder()
    {
        using var image = TextImage("Invoice total amount", "Paid by card today");
        // The result is a list of lines, and each line is a list of words with Text and Bounds.
        var lines = await OcrService.RecognizeWordsAsync(image);

        // Joining each line's words with single spaces must give the drawn lines back, top line
        // first.
        Assert.Equal(new[] { "Invoice total amount", "Paid by card today" }, lines.Select(l => string.Join(" ", l.Select(w => w.Text))));
        foreach (var line in lines)
            for (int i = 1; i < line.Count; i++)
                Assert.True(line[i].Bounds.Left > line[i - 1].Bounds.Right, "words run left to right");
        // The text was drawn at x = 30, so the first word's box may start a few pixels either side
        // of it.
        Assert.InRange(lines[0][0].Bounds.Left, 20, 45);
        Assert.True(lines[1][0].Bounds.Top > lines[0][0].Bounds.Bottom, "the second line sits below the first");

        // RecognizeAsync gives the same words as plain text, with one space between words and "\n"
        // between lines.
        Assert.Equal("Invoice total amount\nPaid by card today", await OcrService.RecognizeAsync(image));
        using var blank = TextImage();
        Assert.Empty(await OcrService.RecognizeWordsAsync(blank));
    }

    [Fact]
    public async Task Ocr_MissingEngineOrLanguage_ThrowsInvalidOperation()
    {
        using var image = TextImage("Hello");
        var path = Environment.GetEnvironmentVariable("PATH");
        var data = Environment.GetEnvironmentVariable("TESSDATA_PREFIX");
        // One empty temp directory does two jobs: as PATH it holds no engine executable, and as
        // the language folder it holds no language data.
        var empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "liteshot-no-tessdata")).FullName;
        try
        {
            Environment.SetEnvironmentVariable("PATH", empty);
            var engine = await Assert.ThrowsAsync<InvalidOperationException>(() => OcrService.RecognizeWordsAsync(image));
            Assert.Equal("Text recognition needs tesseract (package tesseract-ocr).", engine.Message);
            // PATH is restored before the second case, so the engine is found and only the
            // language data is missing.
            Environment.SetEnvironmentVariable("PATH", path);

            Environment.SetEnvironmentVariable("TESSDATA_PREFIX", empty);
            var language = await Assert.ThrowsAsync<InvalidOperationException>(() => OcrService.RecognizeWordsAsync(image));
            Assert.Equal("No OCR language: install tesseract-ocr-eng.", language.Message);
        }
        finally
        {
            // Both variables are restored even when an assertion fails partway through.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("TESSDATA_PREFIX", data);
        }
    }

    // ------------------------------------------------------------------ related words

    [Fact]
    public void RelatedWords_ForACommonNoun_AcceptsKindsOfItOnly()
    {
        // For returns a predicate that tells whether a word is related, or null when the word
        // gives no context.
        var related = RelatedWords.For("dog");
        Assert.NotNull(related);
        Assert.True(related!("poodle"));
        // Case, plural forms and surrounding punctuation are all accepted, as these words show.
        Assert.True(related("(Puppies),"));
        Assert.True(related("Dogs"));
        Assert.False(related("car"));
        Assert.False(related("invoice"));
        // A word with everything under it gives no context.
        Assert.Null(RelatedWords.For("thing"));
    }

    // ------------------------------------------------------------------ updates

    static AsymmetricCipherKeyPair NewKeyPair()
    {
        // A new key pair per call means no fixed key is kept in the tests.
        var generator = GeneratorUtilities.GetKeyPairGenerator("ECDSA");
        generator.Init(new Org.BouncyCastle.Crypto.Parameters.ECKeyGenerationParameters(
            Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetOid("P-256"), new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    static string Pem(AsymmetricKeyParameter publicKey)
    {
        var text = new StringWriter();
        var writer = new PemWriter(text);
        writer.WriteObject(publicKey);
        // The PEM text is buffered, and the flush moves it into the StringWriter before ToString
        // reads it.
        writer.Writer.Flush();
        return text.ToString();
    }

    static string Envelope(string payload, AsymmetricKeyParameter privateKey)
    {
        // PLAIN-ECDSA produces the fixed-length r‖s form (64 bytes on P-256) rather than DER, and
        // that is the form the envelope carries.
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, privateKey);
        var bytes = Encoding.UTF8.GetBytes(payload);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        // The signature covers the payload's exact UTF-8 bytes, and the payload travels as a JSON
        // string inside the envelope.
        return JsonSerializer.Serialize(new { payload, signature = Convert.ToBase64String(signer.GenerateSignature()) });
    }

    /// <summary>
    /// The payload is built by string interpolation so that each argument can break one field.
    /// version is raw JSON with its own quotes, so a value that doesn't parse can be passed.
    /// </summary>
    static string Payload(string product = "LiteShot", string version = "\"9.1.0\"", string name = "LiteShot-9.1.0.exe",
                          long size = 123, string sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef") =>
        $"{{\"product\":\"{product}\",\"version\":{version},\"notes\":\"Fixes\",\"published\":\"2026-12-01T00:00:00Z\"," +
        $"\"files\":[{{\"kind\":\"portable\",\"name\":\"{name}\",\"size\":{size},\"sha256\":\"{sha}\"}}]}}";

    [Fact]
    public void Updater_Parse_AcceptsOnlyReleasesSignedByTheKey()
    {
        var keys = NewKeyPair();
        var pem = Pem(keys.Public);

        // The server argument is only carried through to info.Server.
        var info = Updater.Parse(Envelope(Payload(), keys.Private), "http://127.0.0.1:1", pem);
        Assert.Equal(new Version(9, 1, 0), info.Version);
        Assert.Equal("Fixes", info.Notes);
        Assert.Equal("http://127.0.0.1:1", info.Server);
        Assert.Equal(new UpdateFile("portable", "LiteShot-9.1.0.exe", 123, "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef"),
                     Assert.Single(info.Files));

        const string refused = "The update isn't signed by Cydarel, so it wasn't installed.";
        // The payload changed after signing.
        var tampered = Envelope(Payload(), keys.Private).Replace("9.1.0", "9.9.0");
        Assert.Equal(refused, Assert.Throws<UpdateException>(() => Updater.Parse(tampered, "s", pem)).Message);
        // Signed by another key.
        var other = Envelope(Payload(), NewKeyPair().Private);
        Assert.Equal(refused, Assert.Throws<UpdateException>(() => Updater.Parse(other, "s", pem)).Message);
        // A signature of the wrong length.
        var shortSignature = JsonSerializer.Serialize(new { payload = Payload(), signature = Convert.ToBase64String(new byte[10]) });
        Assert.Equal(refused, Assert.Throws<UpdateException>(() => Updater.Parse(shortSignature, "s", pem)).Message);
        Assert.Equal("The update server sent something LiteShot doesn't understand.",
                     Assert.Throws<UpdateException>(() => Updater.Parse("<html>", "s", pem)).Message);
    }

    [Fact]
    public void Updater_Parse_RefusesSignedListsItWontDownload()
    {
        var keys = NewKeyPair();
        var pem = Pem(keys.Public);
        string Refusal(string payload) => Assert.Throws<UpdateException>(() => Updater.Parse(Envelope(payload, keys.Private), "s", pem)).Message;

        const string wontDownload = "The update lists a file LiteShot won't download.";
        // Every payload here is signed with the right key, so these refusals come from the checks
        // on the file list that follow signature verification. The refused cases are a path in the
        // name, a leading dot, a size of zero and an upper-case digest.
        Assert.Equal(wontDownload, Refusal(Payload(name: "../LiteShot.exe")));
        Assert.Equal(wontDownload, Refusal(Payload(name: ".LiteShot.exe")));
        Assert.Equal(wontDownload, Refusal(Payload(size: 0)));
        Assert.Equal(wontDownload, Refusal(Payload(sha: "0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef")));
        Assert.Equal("That update is for a different product.", Refusal(Payload(product: "Other")));
        // A version that is not a version number is reported as incomplete details, not as a bad
        // signature.
        Assert.Equal("The update's details are incomplete.", Refusal(Payload(version: "\"nine\"")));
    }

    // ------------------------------------------------------------------ SyncNode

    [Fact]
    public void AiService_Friendly_MapsFailuresInOrder()
    {
        // Friendly matches on the message text as well as on the status: an "insufficient balance"
        // message under status 200 maps the same as a 402.
        Assert.StartsWith("Your SyncNode balance is empty.", AiService.Friendly(new SyncNodeException("Payment required", 402)));
        Assert.StartsWith("Your SyncNode balance is empty.", AiService.Friendly(new SyncNodeException("insufficient balance", 200)));
        // A provider named with "key" wins over the 401 that came with it.
        Assert.StartsWith("Add your Replicate token", AiService.Friendly(new SyncNodeException("Replicate API key missing", 401)));
        Assert.StartsWith("Add your OpenRouter key", AiService.Friendly(new SyncNodeException("No OpenRouter key on file")));
        // A message about an invalid model ID wins over its 400 status. A 401 with no recognised
        // text falls back to the rejected-key sentence.
        Assert.StartsWith("OpenRouter doesn't know that model", AiService.Friendly(new SyncNodeException("x is not a valid model ID", 400)));
        Assert.StartsWith("SyncNode didn't accept the API key.", AiService.Friendly(new SyncNodeException("Invalid API key", 401)));
        Assert.StartsWith("SyncNode didn't accept the API key.", AiService.Friendly(new SyncNodeException("nope", 401)));
        Assert.StartsWith("Couldn't reach SyncNode.", AiService.Friendly(new HttpRequestException("refused")));
        // Only the exception itself counts as unreachable, not one wrapped inside another.
        Assert.Equal("outer", AiService.Friendly(new Exception("outer", new HttpRequestException("refused"))));
        // A message that matches no rule is returned unchanged.
        Assert.Equal("The model run failed.", AiService.Friendly(new SyncNodeException("The model run failed.")));
    }

    [Fact]
    public async Task SyncNode_ReadJson_TurnsFailuresIntoSyncNodeExceptions()
    {
        // Base is static and shared by every call, so it is restored in finally.
        var saved = SyncNodeClient.Base;
        var longPage = "<html>" + new string('x', 400) + "</html>";
        try
        {
            // The apiKey query parameter picks the answer, so each key in the test stands for one
            // server reply.
            using var server = new Canned(r => r.QueryString["apiKey"] switch
            {
                "rich" => (200, "{\"balance\":12.5,\"error\":null}"),
                "text" => (200, "{\"balance\":\"3.50\"}"),
                "wrapped" => (200, "{\"error\":\"No billing account found\"}"),
                "broke" => (402, "{\"error\":\"Insufficient balance\"}"),
                "object" => (400, "{\"error\":{\"message\":\"bad model\"}}"),
                "short" => (500, "upstream down"),
                _ => (502, longPage),
            });
            SyncNodeClient.Base = server.Url;

            Assert.Equal(12.5m, await SyncNodeClient.BalanceAsync("rich"));
            // A balance sent as a JSON string is parsed to a decimal as well.
            Assert.Equal(3.50m, await SyncNodeClient.BalanceAsync("text"));
            async Task<SyncNodeException> Failure(string key) =>
                await Assert.ThrowsAsync<SyncNodeException>(() => SyncNodeClient.BalanceAsync(key));

            // An error field fails even a 200.
            var wrapped = await Failure("wrapped");
            Assert.Equal(("No billing account found", 200), (wrapped.Message, wrapped.Status));
            var broke = await Failure("broke");
            Assert.Equal(("Insufficient balance", 402), (broke.Message, broke.Status));
            // When the error field is an object, its message field becomes the exception's
            // message.
            Assert.Equal("bad model", (await Failure("object")).Message);
            var text = await Failure("short");
            Assert.Equal(("upstream down", 500), (text.Message, text.Status));
            // A short non-JSON body is used as the message as it stands. The 400-character HTML
            // page is replaced by a generic sentence carrying the status.
            Assert.Equal("SyncNode answered HTTP 502.", (await Failure("long")).Message);
        }
        finally
        {
            SyncNodeClient.Base = saved;
        }
    }

    [Fact]
    public void AiService_ApiKey_IsStoredEncryptedAndReadBack()
    {
        var settings = AppSettings.Current;
        var saved = settings.SyncNodeKey;
        try
        {
            // The setter trims the key before storing it.
            AiService.ApiKey = "  sk-test-1234abcd ";
            // The settings field holds the key in encrypted form, so the plain prefix must not
            // appear in it.
            Assert.DoesNotContain("sk-test", settings.SyncNodeKey);
            Assert.Equal("sk-test-1234abcd", AiService.ApiKey);
            Assert.True(AiService.HasKey);
            // KeyHint is the key's last four characters.
            Assert.Equal("abcd", AiService.KeyHint);
            // A blank key clears the stored value to null rather than storing an empty string.
            AiService.ApiKey = " ";
            Assert.Null(settings.SyncNodeKey);
            Assert.False(AiService.HasKey);
        }
        finally
        {
            settings.SyncNodeKey = saved;
        }
    }

    // ------------------------------------------------------------------ helpers

    static int FreePort()
    {
        // Port 0 makes the system pick a free port. The probe is stopped at once, so the port is
        // free again, but nothing reserves it before the caller binds it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A loopback server that answers every request with the status and JSON the test picks.</summary>
    sealed class Canned : IDisposable
    {
        readonly HttpListener listener = new();
        /// <summary>
        /// Each server takes its own port when it is constructed.
        /// </summary>
        public string Url { get; } = "http://127.0.0.1:" + FreePort();

        public Canned(Func<HttpListenerRequest, (int Status, string Body)> answer)
        {
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // The serving loop runs on the thread pool and answers one request at a time.
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // Once Dispose closes the listener, GetContextAsync throws, and the catch ends
                    // the loop.
                    try { context = await listener.GetContextAsync(); }
                    catch { return; }
                    var (status, body) = answer(context.Request);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    // Every reply is labelled JSON, even an HTML or plain-text body, so the client
                    // under test has to judge by the body itself.
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}
