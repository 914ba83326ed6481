// Bulut servisi istek / yanıt biçimi
// ---------------------------------
// Request: HTTP POST, Content-Type application/json (UTF-8), to {cloud_api_url}/api/<name>.php.
//   Every body holds "device" (Environment.MachineName); "token" (Db.SecretSetting("cloud_token")),
//   "license_key" (cloud_license_key) and "company_code" (cloud_company_code) only when held.
//   Call's own fields:
//     member_login.php   "username", "password"
//     license_check.php  (none)
//     provision.php      "username" (the saved member, cloud_member_username, when held)
//     products_pull.php  (none)
//     products_push.php  "products": [{ "barcode": string, "price": number, "buy": number,
//                        "stock": number, "min_stock": number, "active": bool, "local_name": string }]
// Answer: HTTP 2xx with one JSON object:
//   "success" (bool), "message" (string), "error" (code, e.g. "auth_error" for a wrong password),
//   where relevant "license_key", "company_code", "token", "license_status", "license_package",
//   "license_expire", "active" (bool), "member_name", "role";
//   products_pull adds "products": [{ "barcode", "name", "brand", "category", "group_name",
//   "vat" (number), "unit", "price" (number), "stock" (number) }]; products_push adds "accepted" (count).
// Any other HTTP status, no connection, a timeout or text that is not a JSON object is a failure:
// it comes back as a message, never as an exception. The client only records what the service sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZenmeDex
{
    /// <summary>
    /// What MemberLoginAsync returns to its caller. Success mirrors the service's success flag,
    /// Message is the text built by PostAsync, and Active and LicenseKey are filled only when the
    /// call succeeded.
    /// </summary>
    public sealed class CloudMemberLoginResult
    {
        public bool Success { get; set; }
        public bool Active { get; set; }
        public string LicenseKey { get; set; } = "";
        public string Message { get; set; } = "";
    }

    public static class CloudSyncClient
    {
        /// <summary>
        /// Used when the cloud_api_url setting is missing, and shown as the example in URL error
        /// messages.
        /// </summary>
        private const string DefaultApiUrl = "https://pos-cloud.example";

        /// <summary>
        /// The outcome of one service call. Answered is true only when an HTTP 2xx answer carried a
        /// JSON object, and Success is the service's own flag inside that object, so a call can be
        /// answered but refused. Callers must check Answered or Success before they read Data,
        /// because property lookups on the default element throw.
        /// </summary>
        private sealed class Reply
        {
            public bool Answered;
            public bool Success;
            public string Message = "";
            public JsonElement Data;
        }

        public static bool TryNormalizeApiBaseUrl(string text, out string url, out string message)
        {
            url = ""; message = "";
            string value = (text ?? "").Trim();
            if (value == "") { message = "Bulut API adresi boş olamaz. Örnek: " + DefaultApiUrl; return false; }
            if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value.TrimStart('/');
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || string.IsNullOrWhiteSpace(uri.Host))
            {
                message = "Bulut API adresi geçersiz: " + (text ?? "").Trim() + "\nYalnızca http veya https adresi girilebilir. Örnek: " + DefaultApiUrl;
                return false;
            }
            url = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
            return true;
        }

        /// <summary>
        /// Every call goes through here. The caller's dictionary is changed in place: device,
        /// token, license_key and company_code are added to it before it is serialized. An invalid
        /// stored URL stops the call before any request is made. Every failure path returns a Reply
        /// with Answered false.
        /// </summary>
        private static async Task<Reply> PostAsync(string name, Dictionary<string, object> fields)
        {
            try
            {
                if (!TryNormalizeApiBaseUrl(Db.Setting("cloud_api_url", DefaultApiUrl), out string baseUrl, out string urlMessage)) return new Reply { Message = urlMessage };
                fields["device"] = Environment.MachineName;
                string token = Db.SecretSetting("cloud_token", "").Trim();
                if (token != "") fields["token"] = token;
                string license = Db.LicenseKey().Trim();
                if (license != "") fields["license_key"] = license;
                string company = Db.Setting("cloud_company_code", "").Trim();
                if (company != "") fields["company_code"] = company;

                // Each call gets a new client with a 20 second limit. A timeout surfaces as an
                // exception and lands in the catch below.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("SYMENEX-POS/" + AutoUpdater.CurrentVersion());
                http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
                using var content = new StringContent(JsonSerializer.Serialize(fields), Encoding.UTF8, "application/json");
                using var response = await http.PostAsync(baseUrl + "/api/" + name + ".php", content);
                // The body is read before the status check, but it is only used when the status is
                // 2xx.
                string text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) return new Reply { Message = "Bulut servisi HTTP " + (int)response.StatusCode + " yanıtı verdi." };
                if (string.IsNullOrWhiteSpace(text)) return new Reply { Message = "Bulut servisi boş yanıt verdi." };
                // Text that is not valid JSON throws here, and the catch turns it into the
                // message.
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return new Reply { Message = "Bulut servisi geçersiz yanıt verdi." };
                // Clone detaches the root from doc, which is disposed when the method returns;
                // without the clone, later reads of Data would fail.
                var reply = new Reply { Answered = true, Data = doc.RootElement.Clone() };
                reply.Success = BoolProp(reply.Data, "success");
                // Example: the message X with the error auth_error ends as 'X (auth_error)'. An
                // empty message becomes just 'auth_error', and a message that already contains the
                // code is kept as it is.
                string msg = Prop(reply.Data, "message"), error = Prop(reply.Data, "error");
                // The error code is kept in the message: LoginForm tells a wrong password ("auth_error") from a network failure by it.
                if (error != "" && !msg.Contains(error, StringComparison.OrdinalIgnoreCase)) msg = msg == "" ? error : msg + " (" + error + ")";
                // A reply with neither a message nor an error still gets a text, chosen by the
                // success flag.
                reply.Message = msg != "" ? msg : reply.Success ? "İşlem tamamlandı." : "Bulut servisi isteği reddetti.";
                return reply;
            }
            catch (Exception ex)
            {
                return new Reply { Message = "Bulut servisine ulaşılamadı: " + ex.Message };
            }
        }

        /// <summary>
        /// Signs in a cloud member. A refused or failed call is only logged and returned. On
        /// success the method stores the member's username, password (as a secret) and name, saves
        /// the license identity, and creates or updates the matching local user. It then prepares
        /// the tenant for the license and marks that member as the current user with id 'cloud'.
        /// </summary>
        public static async Task<CloudMemberLoginResult> MemberLoginAsync(string user, string pass)
        {
            user = (user ?? "").Trim(); pass = pass ?? "";
            Reply r = await PostAsync("member_login", new Dictionary<string, object> { ["username"] = user, ["password"] = pass });
            var result = new CloudMemberLoginResult { Success = r.Success, Message = r.Message };
            if (!r.Success) { Log("member_login", "error", r.Message); return result; }

            string licenseKey = Prop(r.Data, "license_key"), memberName = Prop(r.Data, "member_name"), role = Prop(r.Data, "role");
            // A missing member_name falls back to the username, and a missing role falls back to
            // admin; both the local user and current_user_role take these values.
            if (memberName == "") memberName = user;
            if (role == "") role = "admin";
            result.LicenseKey = licenseKey;
            result.Active = BoolProp(r.Data, "active");

            Db.Set("cloud_member_username", user);
            Db.SetSecret("cloud_member_password", pass);
            Db.Set("cloud_member_name", memberName);
            SaveIdentity(r, licenseKey);
            // The username doubles as the email only when it contains an @.
            Db.UpsertCloudUser(user, pass, memberName, role, user.Contains("@") ? user : "");
            // Runs after SaveIdentity has written the license key and config.
            Db.PrepareTenantAfterCloudLogin(licenseKey);
            Db.Set("current_user_id", "cloud");
            Db.Set("current_user_code", user);
            Db.Set("current_user_name", memberName);
            Db.Set("current_user_role", role);
            Db.Set("current_user_license_key", licenseKey);
            Log("member_login", "ok", r.Message);
            return result;
        }

        /// <summary>
        /// Asks the service for the license state. When there is no answer, nothing is stored. When
        /// there is one, the license fields are recorded even if the service refused, and the
        /// returned text is built from the stored settings.
        /// </summary>
        public static async Task<string> LicenseCheckAsync()
        {
            Reply r = await PostAsync("license_check", new Dictionary<string, object>());
            if (!r.Answered) { Log("license_check", "error", r.Message); return "Lisans kontrol edilemedi.\n\n" + r.Message; }
            RecordLicenseState(r);
            Log("license_check", r.Success ? "ok" : "refused", r.Message);
            return LicenseText(r);
        }

        /// <summary>
        /// Asks the service to issue or re-send the license, naming the saved member when there is
        /// one. A successful answer that carries a key saves the whole identity and prepares the
        /// tenant; any other answer only records the license fields it carried.
        /// </summary>
        public static async Task<string> RefreshProvisionAsync()
        {
            var fields = new Dictionary<string, object>();
            string member = Db.Setting("cloud_member_username", "").Trim();
            if (member != "") fields["username"] = member;
            Reply r = await PostAsync("provision", fields);
            if (!r.Answered) { Log("provision", "error", r.Message); return "Lisans yenilenemedi.\n\n" + r.Message; }
            string licenseKey = Prop(r.Data, "license_key");
            if (r.Success && licenseKey != "")
            {
                SaveIdentity(r, licenseKey);
                Db.PrepareTenantAfterCloudLogin(licenseKey);
            }
            else RecordLicenseState(r);
            Log("provision", r.Success ? "ok" : "refused", r.Message);
            return LicenseText(r);
        }

        /// <summary>
        /// Runs only when LicenseGuard allows cloud sync; otherwise the reason text is returned and
        /// no request is made.
        /// </summary>
        public static async Task<string> PullProductsAsync()
        {
            if (!LicenseGuard.CloudSyncAllowed()) return SyncBlockedReason();
            Reply r = await PostAsync("products_pull", new Dictionary<string, object>());
            if (!r.Success) { Log("products_pull", "error", r.Message); return "Buluttan ürün alınamadı.\n\n" + r.Message; }
            int count = 0;
            // A missing or non-array products field is not an error: nothing is imported, and the
            // timestamps below are still set.
            if (r.Data.TryGetProperty("products", out JsonElement products) && products.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement p in products.EnumerateArray())
                {
                    string barcode = Prop(p, "barcode").Trim();
                    // Rows without a barcode are skipped and not counted, since the barcode is the
                    // upsert key.
                    if (barcode == "") continue;
                    // Each product opens its own connection and is written on its own, so products
                    // written earlier in the loop stay written whatever happens to later ones.
                    using (var c = Db.Open()) using (var cmd = c.CreateCommand())
                    {
                        // ON CONFLICT(barcode) updates the existing master row, so pulling the
                        // same product twice leaves one row holding the latest values.
                        cmd.CommandText = @"INSERT INTO cloud_master_products(barcode,name,brand,category,group_name,vat,unit,source,updated_at)
VALUES(@barcode,@name,@brand,@category,@group,@vat,@unit,'cloud',CURRENT_TIMESTAMP)
ON CONFLICT(barcode) DO UPDATE SET name=excluded.name,brand=excluded.brand,category=excluded.category,group_name=excluded.group_name,vat=excluded.vat,unit=excluded.unit,source='cloud',updated_at=CURRENT_TIMESTAMP";
                        cmd.Parameters.AddWithValue("@barcode", barcode);
                        cmd.Parameters.AddWithValue("@name", Prop(p, "name"));
                        cmd.Parameters.AddWithValue("@brand", Prop(p, "brand"));
                        cmd.Parameters.AddWithValue("@category", Prop(p, "category"));
                        cmd.Parameters.AddWithValue("@group", Prop(p, "group_name"));
                        // VAT defaults to 20 and unit defaults to Adet when the service leaves
                        // them out; price and stock below default to 0.
                        cmd.Parameters.AddWithValue("@vat", Dec(p, "vat", 20));
                        cmd.Parameters.AddWithValue("@unit", Prop(p, "unit") == "" ? "Adet" : Prop(p, "unit"));
                        cmd.ExecuteNonQuery();
                    }
                    // Once the master row is written, its price and stock are carried into the
                    // local product through ImportMasterToProduct.
                    Db.ImportMasterToProduct(barcode, Dec(p, "price", 0), Dec(p, "stock", 0));
                    count++;
                }
            }
            // Local time, written to both cloud_last_pull and cloud_last_sync; a push updates only
            // cloud_last_push.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Db.Set("cloud_last_pull", now);
            Db.Set("cloud_last_sync", now);
            Log("products_pull", "ok", count + " ürün alındı. " + r.Message);
            return count + " ürün buluttan alındı.\n\n" + r.Message;
        }

        /// <summary>
        /// Sends the products changed locally for the current license, reading the rows flagged
        /// dirty=1 first. ids and rows are filled in the same order, so index i names the same
        /// product in both lists during the write-back.
        /// </summary>
        public static async Task<string> PushDirtyClientProductsAsync()
        {
            if (!LicenseGuard.CloudSyncAllowed()) return SyncBlockedReason();
            string license = Db.LicenseKey().Trim();
            Db.EnsureProductSyncRowsForTenant(license, false);
            var rows = new List<Dictionary<string, object>>();
            var ids = new List<long>();
            using (var c = Db.Open()) using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id,barcode,price,buy,stock,min_stock,active,local_name FROM client_products WHERE license_key=@license AND dirty=1";
                cmd.Parameters.AddWithValue("@license", license);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        ids.Add(Convert.ToInt64(rd["id"]));
                        rows.Add(new Dictionary<string, object>
                        {
                            ["barcode"] = Convert.ToString(rd["barcode"]) ?? "",
                            ["price"] = ToDec(rd["price"]),
                            ["buy"] = ToDec(rd["buy"]),
                            ["stock"] = ToDec(rd["stock"]),
                            ["min_stock"] = ToDec(rd["min_stock"]),
                            ["active"] = ToDec(rd["active"]) != 0,
                            ["local_name"] = Convert.ToString(rd["local_name"]) ?? ""
                        });
                    }
            }
            // With nothing dirty, no request is made and no timestamp changes.
            if (rows.Count == 0) return "Buluta gönderilecek değişmiş ürün yok.";
            Reply r = await PostAsync("products_push", new Dictionary<string, object> { ["products"] = rows });
            // On failure the rows keep dirty=1, so the next push sends them again.
            if (!r.Success) { Log("products_push", "error", r.Message); return "Ürünler buluta gönderilemedi.\n\n" + r.Message; }
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using (var c = Db.Open())
            {
                // The rows are cleared only after a successful push: dirty goes to 0 with the push
                // time, and the pending sync_queue entry for the same barcode is marked sent.
                for (int i = 0; i < ids.Count; i++)
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "UPDATE client_products SET dirty=0,last_cloud_sync=@now WHERE id=@id";
                        cmd.Parameters.AddWithValue("@now", now);
                        cmd.Parameters.AddWithValue("@id", ids[i]);
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "UPDATE sync_queue SET status='sent',updated_at=CURRENT_TIMESTAMP WHERE entity='client_product' AND entity_key=@barcode AND status='pending'";
                        cmd.Parameters.AddWithValue("@barcode", rows[i]["barcode"]);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            Db.Set("cloud_last_push", now);
            Log("products_push", "ok", rows.Count + " ürün gönderildi. " + r.Message);
            // The accepted count is shown only when the service sent one; the count in front of it
            // is the number of rows sent, not the number accepted.
            return rows.Count + " ürün buluta gönderildi." + (r.Data.TryGetProperty("accepted", out _) ? " Servisin kabul ettiği: " + Prop(r.Data, "accepted") + "." : "") + "\n\n" + r.Message;
        }

        // SaveLicenseConfig marks a new key "configured" on its own; right after it the status is
        // replaced by the one the service sent, or "pending" when it sent none.
        private static void SaveIdentity(Reply r, string licenseKey)
        {
            // The return value is ignored. When the setting is invalid, baseUrl stays empty and is
            // passed on as empty.
            TryNormalizeApiBaseUrl(Db.Setting("cloud_api_url", DefaultApiUrl), out string baseUrl, out _);
            Db.SaveLicenseConfig(licenseKey, Prop(r.Data, "company_code"), baseUrl, Prop(r.Data, "token"), true, Db.CloudEnabled());
            RecordLicenseState(r);
            if (!r.Data.TryGetProperty("license_status", out _)) Db.Set("license_status", "pending");
        }

        // Only the fields the service sent are written.
        private static void RecordLicenseState(Reply r)
        {
            // A field the service left out keeps its stored value, so a refused answer without
            // license_status leaves the last known status in place.
            foreach (string key in new[] { "license_status", "license_package", "license_expire" })
                if (r.Data.TryGetProperty(key, out _)) Db.Set(key, Prop(r.Data, key));
            // license_message is always replaced, even on a refusal.
            Db.Set("license_message", r.Message);
        }

        /// <summary>
        /// Builds the user-facing summary from the stored settings rather than from the reply, so
        /// it shows what RecordLicenseState or SaveIdentity has just written. The package and
        /// expiry lines appear only when they are non-empty.
        /// </summary>
        private static string LicenseText(Reply r)
        {
            var sb = new StringBuilder();
            sb.AppendLine(r.Success ? "Lisans bilgisi panelden alındı." : "Lisans doğrulanamadı.");
            sb.AppendLine("Durum: " + LicenseGuard.AccessLabel + " (" + Db.Setting("license_status", "pending") + ")");
            if (Db.Setting("license_package", "") != "") sb.AppendLine("Paket: " + Db.Setting("license_package", ""));
            if (Db.Setting("license_expire", "") != "") sb.AppendLine("Bitiş: " + Db.Setting("license_expire", ""));
            sb.AppendLine();
            sb.Append(r.Message);
            return sb.ToString();
        }

        /// <summary>
        /// The checks run in order, so the first failing condition names the reason: no usable
        /// license, then an expired cloud term, and otherwise a package without cloud sync.
        /// </summary>
        private static string SyncBlockedReason()
        {
            if (!LicenseGuard.HasUsableLicense()) return "Bulut senkronizasyonu için aktif lisans gerekir. Ayarlar > Lisans / Bulut bölümünden lisansı panelden yenileyin.";
            if (LicenseGuard.IsCloudExpired()) return "Bulut hizmet süresi dolmuş. Bulut senkronizasyonu kapalı.";
            return "Bu lisans paketinde bulut senkronizasyonu yok. Pro/Enterprise pakete yükseltin veya bulut modülü satın alın.";
        }

        /// <summary>
        /// Writes one row to cloud_sync_logs. Any error is swallowed, so logging cannot turn a sync
        /// result into an exception.
        /// </summary>
        private static void Log(string type, string status, string message)
        {
            try
            {
                using (var c = Db.Open()) using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO cloud_sync_logs(sync_type,status,message) VALUES(@type,@status,@message)";
                    cmd.Parameters.AddWithValue("@type", type);
                    cmd.Parameters.AddWithValue("@status", status);
                    cmd.Parameters.AddWithValue("@message", message ?? "");
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads a property as text. A missing or null property gives an empty string, a string
        /// gives its value, and any other kind gives its raw JSON text, so the number 12 comes back
        /// as '12'.
        /// </summary>
        private static string Prop(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out var p) || p.ValueKind == JsonValueKind.Null) return "";
            return p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : p.ToString();
        }

        /// <summary>
        /// True, the number 1, and the strings '1' or 'true' in any case count as true. A missing
        /// property, false, 0, other numbers and other strings give false.
        /// </summary>
        private static bool BoolProp(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out var p)) return false;
            if (p.ValueKind == JsonValueKind.True) return true;
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int n)) return n == 1;
            return p.ValueKind == JsonValueKind.String && (p.GetString() == "1" || string.Equals(p.GetString(), "true", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Accepts a JSON number, or a string parsed with the invariant culture, so '18.5' gives
        /// 18.5; a missing or unparsable value gives def.
        /// </summary>
        private static decimal Dec(JsonElement element, string name, decimal def)
        {
            if (!element.TryGetProperty(name, out var p)) return def;
            if (p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out decimal d)) return d;
            return p.ValueKind == JsonValueKind.String && decimal.TryParse(p.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : def;
        }

        /// <summary>
        /// Database NULL and null become 0; any other value goes through Convert.ToDecimal.
        /// </summary>
        private static decimal ToDec(object value) => value == null || value == DBNull.Value ? 0 : Convert.ToDecimal(value);
    }
}
