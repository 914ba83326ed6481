// STAND-IN, not the real services. It stands in, on 127.0.0.1 only, for:
//  - the cloud service (https://pos-cloud.example) that CloudSyncClient calls: member_login, license_check,
//    provision, products_pull, products_push under /api/<name>.php. It stands in for a licence server, so it
//    ALWAYS refuses: a member login gets the wrong-password answer ("auth_error"), a licence request gets
//    status "invalid" (a hard block in LicenseGuard), product sync is refused; no licence key, no token, no
//    usable status is ever sent, and nothing in a request or on the command line changes that;
//  - the update feed (/api/update_check.php, read by AutoUpdater.GetUpdateInfoAsync) and its download: a folder
//    given at start is zipped, and its version, SHA-256 and download address are answered;
//  - a fiscal integrator or device: an HTTP POST of a JSON payload (RestFiscalAdapter, BekoApiFiscalAdapter) to
//    /fiscal, and newline-ended payloads on a TCP port (TcpFiscalAdapter).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace StandIn
{
    public sealed class StandInServer : IDisposable
    {
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        HttpListener http;
        TcpListener tcp;
        string zipPath;
        int documentNo;

        public int Port { get; private set; }
        public int TcpPort { get; private set; }
        public string UpdateVersion { get; private set; } = "";
        public string UpdateSha256 { get; private set; } = "";
        public string BaseUrl => "http://127.0.0.1:" + Port;
        /// <summary>False leaves the SHA-256 out of the update answer, as a feed that gives none.</summary>
        public bool AnnounceHash { get; set; } = true;
        /// <summary>Every fiscal payload accepted, REST and TCP alike, in the order received.</summary>
        public ConcurrentQueue<string> FiscalPayloads { get; } = new ConcurrentQueue<string>();
        /// <summary>One line per request; the command line prints them.</summary>
        public Action<string> Log { get; set; } = _ => { };

        /// <summary>
        /// Port 0 takes a free loopback port. tcpPort null opens no TCP receiver, 0 a free one. With an
        /// update folder, its zip is made now and offered as updateVersion.
        /// </summary>
        public void Start(int port, int? tcpPort = null, string updateDir = null, string updateVersion = null)
        {
            if (updateDir != null) PrepareUpdate(updateDir, updateVersion);
            Port = port > 0 ? port : FreePort();
            http = new HttpListener();
            http.Prefixes.Add(BaseUrl + "/");
            http.Start();
            Task.Run(AcceptHttp);
            if (tcpPort != null)
            {
                tcp = new TcpListener(IPAddress.Loopback, tcpPort.Value);
                tcp.Start();
                TcpPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
                Task.Run(AcceptTcp);
            }
        }

        void PrepareUpdate(string dir, string version)
        {
            if (string.IsNullOrWhiteSpace(version)) throw new ArgumentException("--update-dir needs --update-version.");
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("Update folder not found: " + dir);
            if (Directory.GetFiles(dir, "ZenmeDex.exe", SearchOption.AllDirectories).Length == 0)
                Log("warning: " + dir + " holds no ZenmeDex.exe; AutoUpdater will refuse this package.");
            zipPath = Path.Combine(Path.GetTempPath(), "standin-update-" + Guid.NewGuid().ToString("N") + ".zip");
            ZipFile.CreateFromDirectory(dir, zipPath);
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(zipPath))
                UpdateSha256 = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            UpdateVersion = version.Trim();
        }

        async Task AcceptHttp()
        {
            while (http != null && http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            string body;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8, true)) body = reader.ReadToEnd();
            int status = 200;
            object answer;
            try
            {
                if (path == "/api/update_check.php") answer = UpdateAnswer();
                else if (path == "/download/update.zip" && zipPath != null)
                {
                    var bytes = File.ReadAllBytes(zipPath);
                    ctx.Response.ContentType = "application/zip";
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                    Log(req.HttpMethod + " " + path + " -> 200 (" + bytes.Length + " bytes)");
                    return;
                }
                else if (req.HttpMethod != "POST" && (path.StartsWith("/api/") || path == "/fiscal")) { status = 405; answer = Refusal("method_not_allowed", "Yalnızca POST kabul edilir."); }
                else if (path.StartsWith("/api/") && path.EndsWith(".php")) answer = Cloud(path.Substring(5, path.Length - 9), body, ref status);
                else if (path == "/fiscal") answer = Fiscal(body, ref status);
                else { status = 404; answer = Refusal("not_found", "Bilinmeyen adres: " + path); }
            }
            catch (Exception ex) { status = 500; answer = Refusal("server_error", ex.Message); }
            var json = JsonSerializer.Serialize(answer, JsonOptions);
            var data = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
            Log(req.HttpMethod + " " + path + " -> " + status + " " + json);
        }

        object UpdateAnswer()
        {
            if (zipPath == null) return new { ok = true, has_update = false, message = "Yayında güncelleme yok." };
            return new
            {
                ok = true,
                has_update = true,
                version = UpdateVersion,
                title = "Sürüm " + UpdateVersion,
                notes = "Yerel güncelleme paketi (" + new FileInfo(zipPath).Length + " bayt).",
                download_url = BaseUrl + "/download/update.zip",
                sha256 = AnnounceHash ? UpdateSha256 : "",
                force_update = false
            };
        }

        /// <summary>Reads the request, and refuses it: this is a licence server's stand-in.</summary>
        static object Cloud(string name, string body, ref int status)
        {
            JsonElement r;
            try { using (var doc = JsonDocument.Parse(body)) r = doc.RootElement.Clone(); }
            catch (JsonException) { status = 400; return Refusal("bad_request", "İstek gövdesi JSON değil."); }
            if (r.ValueKind != JsonValueKind.Object) { status = 400; return Refusal("bad_request", "İstek gövdesi bir JSON nesnesi değil."); }
            switch (name)
            {
                case "member_login":
                    string user = Text(r, "username");
                    return Refusal("auth_error", user == "" ? "Kullanıcı adı veya şifre hatalı." : user + " için şifre hatalı.");
                case "license_check":
                case "provision":
                    string key = Text(r, "license_key");
                    return new
                    {
                        success = false,
                        license_status = "invalid",
                        error = "license_invalid",
                        message = "license_invalid: " + (key == "" ? "Bu cihaz için tanımlı lisans yok." : key + " anahtarı bu serviste tanımlı değil.")
                    };
                case "products_pull":
                case "products_push":
                    int count = name == "products_push" && r.TryGetProperty("products", out var p) && p.ValueKind == JsonValueKind.Array ? p.GetArrayLength() : 0;
                    return Refusal("auth_required", "Geçerli oturum anahtarı yok; ürün eşitleme reddedildi" + (count > 0 ? " (" + count + " ürün alınmadı)." : "."));
                default:
                    status = 404;
                    return Refusal("not_found", "Bilinmeyen istek: " + name);
            }
        }

        object Fiscal(string body, ref int status)
        {
            if (!IsJson(body)) { status = 400; return new { success = false, error = "invalid_json", message = "Gövde JSON değil; belge oluşturulmadı." }; }
            FiscalPayloads.Enqueue(body);
            return new { success = true, document_no = Interlocked.Increment(ref documentNo), message = "Belge alındı." };
        }

        async Task AcceptTcp()
        {
            while (tcp != null)
            {
                TcpClient client;
                try { client = await tcp.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => ReadLines(client));
            }
        }

        /// <summary>Each newline-ended payload is one document; a line answers each (the adapter reads none).</summary>
        void ReadLines(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Trim() == "") continue;
                        string reply;
                        if (IsJson(line))
                        {
                            FiscalPayloads.Enqueue(line);
                            reply = JsonSerializer.Serialize(new { success = true, document_no = Interlocked.Increment(ref documentNo) });
                        }
                        else reply = JsonSerializer.Serialize(new { success = false, error = "invalid_json" });
                        Log("TCP " + line + " -> " + reply);
                        try { writer.WriteLine(reply); } catch (IOException) { }
                    }
                }
                catch (IOException) { }
            }
        }

        static bool IsJson(string text)
        {
            try { using (JsonDocument.Parse(text)) return true; }
            catch (JsonException) { return false; }
        }

        static object Refusal(string error, string message) => new { success = false, error, message = error + ": " + message };

        static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString().Trim() : "";

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            var h = http; http = null;
            try { h?.Close(); } catch { }
            var t = tcp; tcp = null;
            try { t?.Stop(); } catch { }
            try { if (zipPath != null) File.Delete(zipPath); } catch { }
        }
    }
}
