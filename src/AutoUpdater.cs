/*
 * Checks an HTTPS endpoint for a newer program version and, if the user agrees or the update is
 * forced, installs it while keeping customer data paths out. CheckAsync drives the flow:
 * GetUpdateInfoAsync maps the server JSON into UpdateInfo, IsNewer compares versions, and
 * DownloadAndPrepareAsync downloads the zip, checks its SHA-256, screens its entries, backs up the
 * database and data folders, and writes a cmd script. The script is launched elevated and the
 * current process exits, because the script replaces the program files only after that process has
 * stopped.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace ZenmeDex;

/// <summary>
/// The result of one update check. GetUpdateInfoAsync fills it, and CheckAsync and
/// DownloadAndPrepareAsync read it. Strings default to empty, so callers test them with
/// IsNullOrWhiteSpace rather than for null.
/// </summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// False only when the server sends a literal JSON false for ok; a missing ok field counts as
    /// success.
    /// </summary>
    public bool Ok { get; set; }
    public bool HasUpdate { get; set; }
    /// <summary>
    /// Set from force_update or required. When it is true the user is told about the update but not
    /// asked.
    /// </summary>
    public bool ForceUpdate { get; set; }
    public string Version { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Holds an absolute URI, because relative values are resolved against the API address.
    /// </summary>
    public string DownloadUrl { get; set; } = "";
    /// <summary>
    /// Hex digest compared case-insensitively after trimming; an empty value stops the install.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
}

public static class AutoUpdater
{
    /// <summary>
    /// Used when the update_api_url setting is absent, and as the value GetUpdateInfoAsync writes
    /// back in place of a stored URL it rewrites.
    /// </summary>
    private const string DefaultUpdateApi = "https://updates.example/api/update_check.php";
    /// <summary>
    /// Main executable name. A package without it is rejected by ValidateProgramUpdateZip and again
    /// by the script, and the script kills every process with this image name.
    /// </summary>
    private const string ProgramExeName = "ZenmeDex.exe";

    /// <summary>
    /// Lowercase, forward-slash paths relative to the zip root. Each is matched by exact name
    /// (trailing slash removed) or by prefix, so "data/" blocks everything under data and
    /// "license.json" also blocks "license.json.bak". Only root-level paths match: "sub/data/x"
    /// passes this list.
    /// </summary>
    private static readonly string[] BlockedRoots =
    {
        "data/",
        "config/",
        "logs/",
        "backups/",
        "product_images/",
        "symenex_pos.db",
        "symenex_pos_ultra.db",
        "symenex_pos.sqlite",
        "license.json",
        "settings.json"
    };

    /// <summary>
    /// With silent true, the bad-response, no-update and exception paths all return without a
    /// dialog; only an available update prompts. Download, validation and backup errors are caught
    /// here too, so a failed install appears only as a message when not silent.
    /// </summary>
    public static async Task CheckAsync(bool silent = true)
    {
        try
        {
            var info = await GetUpdateInfoAsync();
            // HTTP and JSON failures throw into the catch below; this branch covers a server that
            // answered with ok false.
            if (info == null || !info.Ok)
            {
                if (!silent)
                    MessageBox.Show("Guncelleme sunucusundan gecerli bir yanit alinamadi.", "Guncelleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var local = CurrentVersion();
            if (!info.HasUpdate || !IsNewer(info.Version, local))
            {
                if (!silent)
                    MessageBox.Show("Program guncel.\n\nMevcut surum: " + local, "Guncelleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string msg = "Yeni program guncellemesi hazir.\n\nMevcut surum: " + local + "\nYeni surum: " + info.Version + "\n\n" +
                         (string.IsNullOrWhiteSpace(info.Title) ? "" : info.Title + "\n\n") +
                         (string.IsNullOrWhiteSpace(info.Notes) ? "" : info.Notes + "\n\n") +
                         "Bu islem sadece program dosyalarini gunceller.\nUrunler, stoklar, satislar, cari hesaplar, lisans, firma ayarlari ve gorseller korunur.";

            // Optional updates stop here when the user declines. Forced ones show only an OK box
            // and carry on however it is closed.
            if (!info.ForceUpdate)
            {
                if (MessageBox.Show(msg + "\n\nGuncelleme indirilsin mi?", "SYMENEX POS Guvenli Guncelleme", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                    return;
            }
            else
            {
                MessageBox.Show(msg + "\n\nBu guncelleme zorunludur.", "SYMENEX POS Zorunlu Guncelleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            await DownloadAndPrepareAsync(info);
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                var details = ex.Message;
                // Access-denied errors, detected by exception type or by message text, get an
                // extra hint appended.
                if (ex is UnauthorizedAccessException || details.Contains("Access to the path", StringComparison.OrdinalIgnoreCase))
                    details += "\n\nGuncelleme yedegi artik Program Files yerine kullanici AppData klasorune alinmalidir. Bu surum eskiyse bir defaya mahsus yeni kurulum paketini mevcut programin uzerine kurun.";
                MessageBox.Show("Guncelleme kontrol edilemedi.\n\n" + details, "Guncelleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// Reads the API URL from settings, makes one GET with a 20-second timeout, and maps the JSON
    /// into UpdateInfo. A non-success status, an empty body or invalid JSON throws rather than
    /// returning Ok false.
    /// </summary>
    public static async Task<UpdateInfo> GetUpdateInfoAsync()
    {
        var url = Db.Setting("update_api_url", DefaultUpdateApi);

        // A stored URL naming this host is replaced by the default and the setting is saved, so
        // later checks skip this branch.
        if (url.Contains("legacy-updates.example", StringComparison.OrdinalIgnoreCase))
        {
            url = DefaultUpdateApi;
            Db.Set("update_api_url", url);
        }

        var apiUri = NormalizeHttpUri(url, DefaultUpdateApi);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SYMENEX-POS/" + CurrentVersion());
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");

        using var response = await http.GetAsync(apiUri);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Guncelleme servisi HTTP " + ((int)response.StatusCode) + " yaniti verdi.");
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("Guncelleme servisi bos yanit verdi.");

        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var info = new UpdateInfo();

        // Only a literal false makes Ok false; "ok": 0 or "ok": "false" still count as Ok.
        info.Ok = !root.TryGetProperty("ok", out var okProp) || okProp.ValueKind != JsonValueKind.False;
        // A missing has_update means yes. Present values go through BoolValue, so true, 1 and "1"
        // mean yes.
        info.HasUpdate = !root.TryGetProperty("has_update", out var hasProp) || BoolValue(hasProp);
        if (!info.Ok || !info.HasUpdate)
        {
            info.HasUpdate = false;
            return info;
        }

        // Fields may sit at the root or inside an "update" object; the nested object wins when it
        // exists.
        JsonElement e = root;
        if (root.TryGetProperty("update", out var up) && up.ValueKind == JsonValueKind.Object)
            e = up;

        info.Version = Prop(e, "version");
        // HasUpdate is recomputed, so a response without a version is not an update even when
        // has_update was true.
        info.HasUpdate = !string.IsNullOrWhiteSpace(info.Version);
        info.Title = Prop(e, "title");
        info.DownloadUrl = Prop(e, "download_url");
        // The download address falls back from download_url to file_url to url, taking the first
        // non-blank value.
        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            info.DownloadUrl = Prop(e, "file_url");
        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            info.DownloadUrl = Prop(e, "url");
        if (!string.IsNullOrWhiteSpace(info.DownloadUrl))
            info.DownloadUrl = new Uri(apiUri, info.DownloadUrl).AbsoluteUri;
        info.Sha256 = Prop(e, "sha256");
        info.Notes = Prop(e, "notes");
        if (string.IsNullOrWhiteSpace(info.Notes))
            info.Notes = Prop(e, "note");
        // Either flag counts. BoolProp treats a missing field as false.
        info.ForceUpdate = BoolProp(e, "force_update") || BoolProp(e, "required");

        return info;
    }

    /// <summary>
    /// The steps run strictly in order: require URL and hash, download, hash check, zip screening,
    /// data backup, script, elevated launch, exit. A throw before Process.Start leaves the install
    /// folder untouched, because only the script writes there.
    /// </summary>
    private static async Task DownloadAndPrepareAsync(UpdateInfo info)
    {
        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            throw new InvalidOperationException("Guncelleme indirme adresi bos.");
        // Without a hash there is no install path at all.
        if (string.IsNullOrWhiteSpace(info.Sha256))
            throw new InvalidOperationException("Guncelleme dosyasi dogrulanamadi. SHA256 yok. Kurulum iptal edildi.");

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SYMENEX-POS/" + CurrentVersion());

        // The whole package is held in memory. NormalizeHttpUri applies the same https-or-loopback
        // rule to the download URL.
        var data = await http.GetByteArrayAsync(NormalizeHttpUri(info.DownloadUrl, ""));
        if (data.Length == 0)
            throw new InvalidOperationException("Guncelleme dosyasi bos indirildi.");

        // One folder per attempt, stamped to the second; two attempts within the same second share
        // it and overwrite update.zip.
        string workDir = Path.Combine(Path.GetTempPath(), "SYMENEX_POS_Update_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
        Directory.CreateDirectory(workDir);
        var zipPath = Path.Combine(workDir, "update.zip");
        await File.WriteAllBytesAsync(zipPath, data);

        // The hash is taken from the file on disk after writing, so the checked bytes are the ones
        // at zipPath that the script later extracts.
        var actual = Sha256File(zipPath);
        if (!actual.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Guncelleme dosyasi dogrulanamadi. SHA256 uyusmuyor. Kurulum iptal edildi.");

        ValidateProgramUpdateZip(zipPath);

        // Trailing separators are trimmed because the script appends "\\name" to this path.
        var appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var backupDir = BackupCustomerData(appDir);
        // Only letters, digits, '.', '-' and '_' are kept, because the version goes onto the cmd
        // line and is echoed into files. For example, "1.4.0 beta&x" becomes "1.4.0betax".
        var safeVersion = SafeArg(info.Version);
        // The script is written before the history row and the dialog, so a failure to write it
        // stops the update before anything is recorded.
        var script = BuildApplyBatch(zipPath, appDir, Application.ExecutablePath, safeVersion, backupDir, Environment.ProcessId);

        try
        {
            // Recording the update is best effort, and a database error here does not block the
            // install. Esc doubles quotes for the SQL literal.
            Db.Execute("INSERT INTO update_history(version,note) VALUES('" + Esc(info.Version) + "','Guvenli program guncellemesi hazirlandi. Yedek: " + Esc(backupDir) + "')");
        }
        catch { }

        MessageBox.Show("Guncelleme indirildi ve musteri veri yedegi dogrulandi.\n\nYedek klasoru:\n" + backupDir + "\n\nProgram kapanacak, yalnizca uygulama dosyalari guncellenecek ve tekrar acilacak.", "Guncelleme Hazir", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // The whole command sits inside one extra pair of quotes, which cmd /c strips. That leaves
        // the quoted script path and six arguments, with the process id unquoted, for the script's
        // %~1 to %~6. /d skips AutoRun commands.
        var args = "/d /c \"\"" + script + "\" \"" + zipPath + "\" \"" + appDir + "\" \"" + Application.ExecutablePath + "\" \"" + safeVersion + "\" \"" + backupDir + "\" " + Environment.ProcessId + "\"";
        // The runas verb with UseShellExecute requests elevation so the script can write into the
        // install folder. Declining the prompt makes Process.Start throw, which CheckAsync
        // catches.
        var psi = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
            Arguments = args,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Normal,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(script) ?? Path.GetTempPath()
        };

        if (Process.Start(psi) == null)
            throw new InvalidOperationException("Guncelleme uygulayicisi baslatilamadi.");

        // A short pause before exiting. The script polls for this process id for about 30 seconds
        // and then kills it.
        await Task.Delay(600);
        Environment.Exit(0);
    }

    /// <summary>
    /// Rejects the package before anything is changed if a file entry has a rooted path, a colon, a
    /// ".." segment, a blocked customer path or a database extension. It also rejects a package
    /// with no files or without the main executable. Directory entries are skipped and not counted.
    /// </summary>
    private static void ValidateProgramUpdateZip(string zipPath)
    {
        bool hasExe = false;
        int fileCount = 0;

        using (var zip = ZipFile.OpenRead(zipPath))
        {
            foreach (var entry in zip.Entries)
            {
                var full = entry.FullName ?? "";
                // Backslashes become '/' and leading slashes are dropped so that BlockedRoots
                // prefixes match. The rooted-path test still checks the raw name.
                var normalized = full.Replace('\\', '/').TrimStart('/');
                if (string.IsNullOrWhiteSpace(normalized) || normalized.EndsWith("/")) continue;
                fileCount++;

                var lower = normalized.ToLowerInvariant();
                // Refusing any colon also covers drive-relative names such as C:x.
                if (Path.IsPathRooted(full) || lower.Contains(":") || lower.Split('/').Any(part => part == ".."))
                    throw new InvalidOperationException("Guncelleme ZIP dosyasinda gecersiz yol bulundu: " + full);

                if (BlockedRoots.Any(blocked => lower == blocked.TrimEnd('/') || lower.StartsWith(blocked, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Guncelleme paketi musteri verisi iceriyor ve kurulum iptal edildi: " + full);
                if (lower.EndsWith(".db") || lower.EndsWith(".sqlite") || lower.EndsWith(".sqlite3"))
                    throw new InvalidOperationException("Guncelleme paketi veritabani iceremez: " + full);

                // Here the executable may sit in any folder of the zip, but the script requires it
                // at the extraction root.
                if (string.Equals(Path.GetFileName(normalized), ProgramExeName, StringComparison.OrdinalIgnoreCase))
                    hasExe = true;
            }
        }

        if (fileCount == 0)
            throw new InvalidOperationException("Guncelleme ZIP dosyasi bos.");
        if (!hasExe)
            throw new InvalidOperationException("Guncelleme paketinde " + ProgramExeName + " bulunamadi.");
    }

    /// <summary>
    /// Copies the database and other customer files into a new stamped folder under the first
    /// writable backup root, and returns that folder. Optional file copies ignore errors, but the
    /// image and config folder copies throw, and the active database copy must succeed.
    /// </summary>
    private static string BackupCustomerData(string appDirectory)
    {
        var backupRoot = GetWritableBackupRoot();
        var backupDir = Path.Combine(
            backupRoot,
            "pre_update_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Environment.ProcessId);
        Directory.CreateDirectory(backupDir);

        // SQLite WAL modunda son degisiklikler ana DB'ye tamamlandiktan sonra kopyalanir.
        try { Db.Execute("PRAGMA wal_checkpoint(FULL);"); } catch { }

        // If the database file does not exist, this returns quietly and the final check below also
        // passes.
        CopyRequiredFile(Db.DbPath, Path.Combine(backupDir, "symenex_pos_ultra.db"));
        // The WAL and SHM files are copied alongside, so any content the checkpoint did not move
        // into the main file is kept with it.
        CopyOptionalSidecar(Db.DbPath + "-wal", Path.Combine(backupDir, "symenex_pos_ultra.db-wal"));
        CopyOptionalSidecar(Db.DbPath + "-shm", Path.Combine(backupDir, "symenex_pos_ultra.db-shm"));

        // Eski kurulumlardan kalmis, artik kullanilmayan ama geri donus icin kopyalanan dosyalar.
        var legacyData = Path.Combine(appDirectory, "data");
        // Files from older locations get prefixed names so they cannot overwrite the active
        // database copy.
        CopyOptionalFile(Path.Combine(legacyData, "symenex_pos_ultra.db"), Path.Combine(backupDir, "legacy_symenex_pos_ultra.db"));
        CopyOptionalFile(Path.Combine(legacyData, "symenex_pos.db"), Path.Combine(backupDir, "legacy_symenex_pos.db"));
        CopyOptionalFile(Path.Combine(appDirectory, "symenex_pos.db"), Path.Combine(backupDir, "root_symenex_pos.db"));
        CopyOptionalFile(Path.Combine(appDirectory, "license.json"), Path.Combine(backupDir, "license.json"));
        CopyOptionalFile(Path.Combine(appDirectory, "settings.json"), Path.Combine(backupDir, "settings.json"));

        // Images come from the data directory, while config comes from the install folder.
        var productImages = Path.Combine(Db.DataDir, "product_images");
        if (Directory.Exists(productImages))
            CopyDirectory(productImages, Path.Combine(backupDir, "product_images"), true);

        var config = Path.Combine(appDirectory, "config");
        if (Directory.Exists(config))
            CopyDirectory(config, Path.Combine(backupDir, "config"), true);

        var manifest = "SYMENEX POS guncelleme oncesi yedek\r\n" +
                       "Tarih: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" +
                       "Program: " + Application.ExecutablePath + "\r\n" +
                       "Veritabani: " + Db.DbPath + "\r\n" +
                       "Mevcut surum: " + CurrentVersion() + "\r\n";
        File.WriteAllText(Path.Combine(backupDir, "backup_manifest.txt"), manifest, Encoding.UTF8);

        var backupDb = Path.Combine(backupDir, "symenex_pos_ultra.db");
        // Final gate: an existing database with a missing or zero-length copy aborts the update,
        // and CheckAsync reports the error.
        if (File.Exists(Db.DbPath) && (!File.Exists(backupDb) || new FileInfo(backupDb).Length == 0))
            throw new IOException("Aktif veritabani yedegi dogrulanamadi. Guncelleme iptal edildi.");

        return backupDir;
    }

    /// <summary>
    /// Tries local AppData, roaming AppData, then the temp folder. It returns the first where it
    /// can create the folder and write and delete a probe file; if all fail it throws with the last
    /// error as the inner exception.
    /// </summary>
    private static string GetWritableBackupRoot()
    {
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYMENEX_POS", "data", "backups"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SYMENEX_POS", "data", "backups"),
            Path.Combine(Path.GetTempPath(), "SYMENEX_POS", "backups")
        };

        var errors = new List<Exception>();
        foreach (var root in candidates.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            try
            {
                Directory.CreateDirectory(root);
                var probe = Path.Combine(root, ".write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "SYMENEX POS", Encoding.ASCII);
                File.Delete(probe);
                return root;
            }
            catch (Exception ex)
            {
                errors.Add(ex);
            }
        }

        throw new IOException("Guncelleme yedegi icin yazilabilir klasor bulunamadi. Windows kullanici AppData izinlerini kontrol edin.", errors.LastOrDefault());
    }

    /// <summary>
    /// Makes up to four attempts, waiting 250, 500, 750 and 1000 ms after each failure. An attempt
    /// succeeds only when the copy has the same non-zero length as the source, so a zero-length
    /// source throws after about 2.5 seconds. A missing source returns without error.
    /// </summary>
    private static void CopyRequiredFile(string source, string destination)
    {
        if (!File.Exists(source)) return;
        Exception? last = null;
        for (int attempt = 1; attempt <= 4; attempt++)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(source, destination, true);
                var sourceLength = new FileInfo(source).Length;
                var destinationLength = new FileInfo(destination).Length;
                if (sourceLength > 0 && sourceLength == destinationLength) return;
                throw new IOException("Yedek dosyasi boyutu dogrulanamadi.");
            }
            catch (Exception ex)
            {
                last = ex;
                System.Threading.Thread.Sleep(250 * attempt);
            }
        }
        throw new IOException("Veritabani yedegi alinamadi: " + source, last);
    }

    /// <summary>
    /// A missing source or any copy error is ignored, and the caller gets no signal.
    /// </summary>
    private static void CopyOptionalFile(string source, string destination)
    {
        if (!File.Exists(source)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination, true);
        }
        catch { }
    }

    private static void CopyOptionalSidecar(string source, string destination)
    {
        CopyOptionalFile(source, destination);
    }
    /// <summary>
    /// The script text is fixed apart from ProgramExeName. The paths, version and process id reach
    /// it as %1 to %6 from the command line built in DownloadAndPrepareAsync, and processId also
    /// makes the file name distinct.
    /// </summary>
    private static string BuildApplyBatch(string zipPath, string appDirectory, string executablePath, string version, string backupDirectory, int processId)
    {
        var script = Path.Combine(Path.GetTempPath(), "symenex_pos_apply_update_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + processId + ".cmd");

        // The script waits up to 30 one-second polls for the parent PID, then kills it, and also
        // kills any other instance of the executable. It snapshots the program files, excluding
        // data folders, databases and settings, into program_before_update, then extracts with tar
        // or else Expand-Archive. A robocopy code of 8 or more means failure: before extraction it
        // goes to FAIL, after it to RESTORE, which copies the snapshot back. Each exit relaunches
        // the executable if present and logs to update_apply.log in the backup folder.
        var lines = new[]
        {
            "@echo off",
            "setlocal EnableExtensions DisableDelayedExpansion",
            "",
            "set \"ZIP=%~1\"",
            "set \"APP=%~2\"",
            "set \"EXE=%~3\"",
            "set \"VERSION=%~4\"",
            "set \"BACKUP=%~5\"",
            "set \"APP_PID=%~6\"",
            "set \"LOG=%BACKUP%\\update_apply.log\"",
            "set \"ROLLBACK=%BACKUP%\\program_before_update\"",
            "set \"EXTRACT=%TEMP%\\SYMENEX_POS_EXTRACT_%RANDOM%_%RANDOM%\"",
            "",
            ">>\"%LOG%\" echo UPDATE START: %DATE% %TIME%",
            ">>\"%LOG%\" echo ZIP=%ZIP%",
            ">>\"%LOG%\" echo APP=%APP%",
            ">>\"%LOG%\" echo EXE=%EXE%",
            ">>\"%LOG%\" echo PID=%APP_PID%",
            "",
            "set /a WAIT_COUNT=0",
            ":WAIT_PROCESS",
            "set /a WAIT_COUNT+=1",
            "tasklist /FI \"PID eq %APP_PID%\" /NH 2>nul | findstr /C:\" %APP_PID% \" >nul 2>&1",
            "if errorlevel 1 goto PROCESS_STOPPED",
            "if %WAIT_COUNT% GEQ 30 goto FORCE_STOP",
            "timeout /t 1 /nobreak >nul",
            "goto WAIT_PROCESS",
            "",
            ":FORCE_STOP",
            ">>\"%LOG%\" echo Parent process did not close in time. Force stopping.",
            "taskkill /PID %APP_PID% /T /F >>\"%LOG%\" 2>&1",
            "",
            ":PROCESS_STOPPED",
            "rem Ayni programdan baska bir kilitli surec kaldiysa kapat.",
            "taskkill /IM " + ProgramExeName + " /T /F >>\"%LOG%\" 2>&1",
            "timeout /t 2 /nobreak >nul",
            "",
            "if exist \"%EXTRACT%\" rmdir /s /q \"%EXTRACT%\" >>\"%LOG%\" 2>&1",
            "mkdir \"%EXTRACT%\" >>\"%LOG%\" 2>&1",
            "if errorlevel 1 goto FAIL",
            "",
            "rem Uygulama dosyalarinin geri donus kopyasini al. Musteri data klasorleri harictir.",
            "if exist \"%ROLLBACK%\" rmdir /s /q \"%ROLLBACK%\" >>\"%LOG%\" 2>&1",
            "mkdir \"%ROLLBACK%\" >>\"%LOG%\" 2>&1",
            "robocopy \"%APP%\" \"%ROLLBACK%\" /E /R:2 /W:1 /COPY:DAT /DCOPY:DAT /XJ /XD data config logs backups product_images /XF *.db *.sqlite *.sqlite3 license.json settings.json last_update_result.txt /NFL /NDL /NJH /NJS /NP >>\"%LOG%\" 2>&1",
            "set \"RC=%ERRORLEVEL%\"",
            "if %RC% GEQ 8 goto FAIL",
            "",
            "rem Windows 10/11 tar ile ac. Tar yoksa PowerShell Expand-Archive kullan.",
            "where tar.exe >nul 2>&1",
            "if errorlevel 1 goto EXTRACT_POWERSHELL",
            "tar.exe -xf \"%ZIP%\" -C \"%EXTRACT%\" >>\"%LOG%\" 2>&1",
            "if errorlevel 1 goto FAIL",
            "goto EXTRACT_DONE",
            "",
            ":EXTRACT_POWERSHELL",
            "powershell.exe -NoProfile -ExecutionPolicy Bypass -Command \"Expand-Archive -LiteralPath $env:ZIP -DestinationPath $env:EXTRACT -Force\" >>\"%LOG%\" 2>&1",
            "if errorlevel 1 goto FAIL",
            "",
            ":EXTRACT_DONE",
            "if not exist \"%EXTRACT%\\" + ProgramExeName + "\" (",
            "  >>\"%LOG%\" echo ERROR: Main executable missing in update package.",
            "  goto FAIL",
            ")",
            "",
            "rem Guvenlik: veri klasorleri pakette bulunsa bile uygulama alanina kopyalama.",
            "robocopy \"%EXTRACT%\" \"%APP%\" /E /R:5 /W:2 /COPY:DAT /DCOPY:DAT /XJ /XD data config logs backups product_images /XF *.db *.sqlite *.sqlite3 license.json settings.json /NFL /NDL /NJH /NJS /NP >>\"%LOG%\" 2>&1",
            "set \"RC=%ERRORLEVEL%\"",
            "if %RC% GEQ 8 goto RESTORE",
            "",
            ">\"%APP%\\app_version.txt\" echo %VERSION%",
            ">\"%APP%\\last_update_result.txt\" echo BASARILI - %VERSION% - %DATE% %TIME%",
            ">>\"%LOG%\" echo UPDATE SUCCESS: %DATE% %TIME%",
            "",
            "if exist \"%EXTRACT%\" rmdir /s /q \"%EXTRACT%\" >>\"%LOG%\" 2>&1",
            "del /q \"%ZIP%\" >>\"%LOG%\" 2>&1",
            "",
            "if not exist \"%EXE%\" goto RESTORE",
            "start \"\" \"%EXE%\"",
            "exit /b 0",
            "",
            ":RESTORE",
            ">>\"%LOG%\" echo UPDATE COPY FAILED. RESTORE STARTED: %DATE% %TIME%",
            "if exist \"%ROLLBACK%\\" + ProgramExeName + "\" (",
            "  robocopy \"%ROLLBACK%\" \"%APP%\" /E /R:5 /W:2 /COPY:DAT /DCOPY:DAT /XJ /NFL /NDL /NJH /NJS /NP >>\"%LOG%\" 2>&1",
            ")",
            "if exist \"%EXE%\" start \"\" \"%EXE%\"",
            "goto FAIL_MESSAGE",
            "",
            ":FAIL",
            ">>\"%LOG%\" echo UPDATE ERROR: %DATE% %TIME%",
            "if exist \"%EXE%\" start \"\" \"%EXE%\"",
            "",
            ":FAIL_MESSAGE",
            "powershell.exe -NoProfile -ExecutionPolicy Bypass -Command \"Add-Type -AssemblyName PresentationFramework; [System.Windows.MessageBox]::Show('Guncelleme uygulanamadi. Ayrinti: ' + $env:LOG,'SYMENEX POS Guncelleme Hatasi','OK','Error') | Out-Null\" >nul 2>&1",
            "exit /b 1"
        };

        // The fixed script text is plain ASCII; paths with other characters arrive only as
        // arguments, not in the file.
        File.WriteAllText(script, string.Join("\r\n", lines), Encoding.ASCII);
        return script;
    }

    /// <summary>
    /// Returns the four-part assembly version, falling back to Application.ProductVersion and then
    /// "1.0.0".
    /// </summary>
    public static string CurrentVersion()
    {
        try
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            if (!string.IsNullOrWhiteSpace(v)) return v;
        }
        catch { }
        return Application.ProductVersion ?? "1.0.0";
    }

    /// <summary>
    /// Public entry point for other code to use the same comparison rules.
    /// </summary>
    public static bool IsNewerVersion(string remote, string local)
    {
        return IsNewer(remote, local);
    }

    /// <summary>
    /// A blank remote is never newer. If both sides parse after NormalizeVersion they compare as
    /// Version; otherwise ordinal case-insensitive string order applies, where "10" ranks below
    /// "9".
    /// </summary>
    private static bool IsNewer(string remote, string local)
    {
        if (string.IsNullOrWhiteSpace(remote)) return false;
        if (Version.TryParse(NormalizeVersion(remote), out var r) && Version.TryParse(NormalizeVersion(local), out var l))
            return r > l;
        return string.Compare(remote, local, StringComparison.OrdinalIgnoreCase) > 0;
    }

    private static string NormalizeVersion(string v)
    {
        v = (v ?? "").Trim().TrimStart('v', 'V');
        var parts = v.Split('.', StringSplitOptions.RemoveEmptyEntries).Take(4).ToList();
        while (parts.Count < 3) parts.Add("0");
        return string.Join('.', parts);
    }

    private static Uri NormalizeHttpUri(string value, string fallback)
    {
        value = (value ?? "").Trim();
        if (string.IsNullOrWhiteSpace(value)) value = fallback;
        if (!value.Contains("://", StringComparison.Ordinal))
            value = "https://" + value.TrimStart('/');
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            throw new InvalidOperationException("Guncelleme API adresi gecersiz: " + value);
        return uri;
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the file, 64 characters, computed by streaming it from
    /// disk.
    /// </summary>
    private static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Overwrites existing files. Exceptions propagate, so a failing image or config copy aborts
    /// BackupCustomerData.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string destinationDirectory, bool recursive)
    {
        Directory.CreateDirectory(destinationDirectory);
        foreach (var file in Directory.GetFiles(sourceDirectory))
            File.Copy(file, Path.Combine(destinationDirectory, Path.GetFileName(file)), true);
        if (!recursive) return;
        foreach (var dir in Directory.GetDirectories(sourceDirectory))
            CopyDirectory(dir, Path.Combine(destinationDirectory, Path.GetFileName(dir)), true);
    }

    /// <summary>
    /// A missing property gives an empty string; non-string values return their JSON text, so a
    /// numeric version 2 yields "2".
    /// </summary>
    private static string Prop(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var p)) return "";
        if (p.ValueKind != JsonValueKind.String)
            return p.ToString();
        return p.GetString() ?? "";
    }

    private static bool BoolProp(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var p)) return false;
        return BoolValue(p);
    }

    /// <summary>
    /// Accepts true, the integer 1, and the strings "1" or "true" in any case. Everything else,
    /// including 2 or "yes", is false.
    /// </summary>
    private static bool BoolValue(JsonElement property)
    {
        if (property.ValueKind == JsonValueKind.True) return true;
        if (property.ValueKind == JsonValueKind.False) return false;
        if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var numberValue))
            return numberValue == 1;
        var text = property.ToString();
        return string.Equals(text, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static string SafeArg(string s) => new string((s ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_').ToArray());

    /// <summary>
    /// Doubles single quotes for SQL string literals, so it's becomes it''s.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("'", "''");
    private static string Ps(string s) => (s ?? "").Replace("'", "''");
}
