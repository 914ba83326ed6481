/*
 * Finds Beko or Arçelik fiscal cash registers among Windows Plug and Play devices and sends fiscal
 * payloads to them, either over an HTTP API or through an external bridge program.
 * DiscoverUsbDevices runs a PowerShell WMI query and parses its pipe-separated lines into
 * BekoUsbDevice records. FindConfiguredOrFirst picks one of those records using the saved PnP id
 * setting. The USB adapter repeats that lookup on each send, saves the chosen device back into the
 * settings, and hands the payload to the bridge as a temporary JSON file. Both adapters catch
 * exceptions from the request or the bridge run and return them as a FiscalSendResult with Success
 * false.
 */
namespace ZenmeDex;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

public sealed record BekoUsbDevice(string Name, string PnpId, string ComPort = "")
{
    /// <summary>
    /// Used when a device appears in status messages; the COM port is appended in parentheses only
    /// when one was found.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(ComPort) ? Name : $"{Name} ({ComPort})";
}

public static class BekoIntegration
{
    public static readonly string[] Models = ["X30 TR", "300 TR Temassız", "220TR Temassız", "400 TR", "Diğer Beko YN ÖKC"];

    /// <summary>
    /// A null brand counts as empty, and matching is a case-insensitive substring test, so "BEKO
    /// 300TR" matches. Both spellings of Arçelik are checked because ordinal comparison does not
    /// treat ç as c.
    /// </summary>
    public static bool IsBeko(string? brand) => (brand ?? "").Contains("Beko", StringComparison.OrdinalIgnoreCase) || (brand ?? "").Contains("Arçelik", StringComparison.OrdinalIgnoreCase) || (brand ?? "").Contains("Arcelik", StringComparison.OrdinalIgnoreCase);

    public static List<BekoUsbDevice> DiscoverUsbDevices()
    {
        var result = new List<BekoUsbDevice>();
        try
        {
            // The name filter also accepts generic Android, ADB, USB Serial and CDC devices, so
            // the list can hold devices that are not registers. Any '|' in a name or id is
            // replaced by '/', so each output line splits into exactly name, id and COM port. The
            // port is taken from a "(COMn)" suffix in the device name.
            const string ps = @"
$ErrorActionPreference='SilentlyContinue';
$items = Get-WmiObject Win32_PnPEntity | Where-Object {
  ($_.Name -match 'Beko|Arcelik|Arçelik|YN.?OKC|Yazar.?Kasa|Android|ADB|USB Serial|CDC') -or
  ($_.Manufacturer -match 'Beko|Arcelik|Arçelik')
};
foreach($i in $items){
  $n=[string]$i.Name; $id=[string]$i.PNPDeviceID; $com='';
  if($n -match '\((COM\d+)\)'){ $com=$Matches[1] }
  Write-Output (($n -replace '\|','/') + '|' + ($id -replace '\|','/') + '|' + $com)
}";
            // The script is flattened to one line and its double quotes are escaped, so it fits
            // inside a single quoted -Command argument.
            var psi = new ProcessStartInfo { FileName="powershell.exe", Arguments="-NoProfile -ExecutionPolicy Bypass -Command \""+ps.Replace("\"","\\\"").Replace("\r"," ").Replace("\n"," ")+"\"", UseShellExecute=false, RedirectStandardOutput=true, RedirectStandardError=true, CreateNoWindow=true };
            using var p = Process.Start(psi); if(p is null) return result;
            // Output is read to the end before the 7-second wait. The wait's result is not
            // checked, so parsing goes ahead whether or not the process has exited.
            string txt = p.StandardOutput.ReadToEnd(); p.WaitForExit(7000);
            foreach(var raw in txt.Split(['\r','\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                var parts=raw.Split('|');
                // Lines without at least one separator are skipped. A missing third field means no
                // COM port.
                if(parts.Length<2) continue;
                string name=parts[0].Trim(), id=parts[1].Trim(), com=parts.Length>2?parts[2].Trim():"";
                // Entries with an empty name or id are dropped. The first entry for each PnP id
                // wins, compared case-insensitively.
                if(name.Length>0&&id.Length>0&&!result.Any(x=>x.PnpId.Equals(id,StringComparison.OrdinalIgnoreCase))) result.Add(new BekoUsbDevice(name,id,com));
            }
        }
        catch { }
        // Any failure returns the devices collected so far, possibly none, instead of an
        // exception.
        return result;
    }

    public static BekoUsbDevice? FindConfiguredOrFirst()
    {
        // Runs a fresh PowerShell scan on every call.
        var found=DiscoverUsbDevices();
        string wanted=Db.Setting("beko_usb_pnp_id","");
        // The saved PnP id wins when it is still present. Otherwise the first discovered device whose
        // name names Beko or Arçelik is used, or null when there is none; any other device (a phone,
        // a serial adapter) has to be chosen in the setup.
        if(!string.IsNullOrWhiteSpace(wanted)){var dev=found.FirstOrDefault(x=>x.PnpId.Equals(wanted,StringComparison.OrdinalIgnoreCase));if(dev!=null)return dev;}
        return found.FirstOrDefault(x=>IsBeko(x.Name));
    }
}

/// <summary>
/// Posts the payload as UTF-8 JSON to the configured URL, passing the key, credentials, merchant id
/// and terminal id as X- headers. Each header is sent only when its value is non-blank.
/// </summary>
public sealed class BekoApiFiscalAdapter(string url,string apiKey,string username,string password,string merchantId,string terminalId):IFiscalAdapter
{
    public string Name=>"Beko API Adaptörü";
    public async Task<FiscalSendResult> SendAsync(string payload,CancellationToken ct=default)
    {
        // An invalid URL fails before any request is made.
        if(!Uri.TryCreate(url,UriKind.Absolute,out var uri))return new(false,"Beko API URL geçersiz.");
        // A new client is made for each send. A timeout after 30 seconds surfaces as an exception
        // and lands in the catch below.
        using var http=new HttpClient{Timeout=TimeSpan.FromSeconds(30)};
        if(!string.IsNullOrWhiteSpace(apiKey))http.DefaultRequestHeaders.TryAddWithoutValidation("X-API-Key",apiKey);
        if(!string.IsNullOrWhiteSpace(username))http.DefaultRequestHeaders.TryAddWithoutValidation("X-Username",username);
        if(!string.IsNullOrWhiteSpace(password))http.DefaultRequestHeaders.TryAddWithoutValidation("X-Password",password);
        if(!string.IsNullOrWhiteSpace(merchantId))http.DefaultRequestHeaders.TryAddWithoutValidation("X-Merchant-Id",merchantId);
        if(!string.IsNullOrWhiteSpace(terminalId))http.DefaultRequestHeaders.TryAddWithoutValidation("X-Terminal-Id",terminalId);
        // Always sent, identifying this computer by its machine name.
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-SYMENEX-Device",Environment.MachineName);
        using var content=new StringContent(payload,Encoding.UTF8,"application/json");
        // A non-success status still returns the response body as Response, with the numeric code
        // in the message, e.g. "Beko API HTTP 401".
        try{using var response=await http.PostAsync(uri,content,ct);var text=await response.Content.ReadAsStringAsync(ct);return new(response.IsSuccessStatusCode,response.IsSuccessStatusCode?"Beko API bağlantısı başarılı.":$"Beko API HTTP {(int)response.StatusCode}",text);}
        catch(Exception e){return new(false,"Beko API bağlantı hatası: "+e.Message);}
    }
}

public sealed class BekoUsbFiscalAdapter:IFiscalAdapter
{
    public string Name=>"Beko USB Otomatik Adaptörü";
    public async Task<FiscalSendResult> SendAsync(string payload,CancellationToken ct=default)
    {
        // Rescans devices on every send.
        var device=BekoIntegration.FindConfiguredOrFirst();
        if(device is null)return new(false,"USB üzerinden Beko cihazı bulunamadı. Cihazı bağlayın, sürücüsünü kurun ve yeniden tarayın.");
        // The chosen device is saved before anything else, so the next lookup prefers it even if
        // this send fails.
        Db.Set("beko_usb_pnp_id",device.PnpId);Db.Set("beko_usb_name",device.Name);Db.Set("beko_usb_com",device.ComPort);

        string bridge=Db.Setting("beko_usb_bridge_path","");
        // Without an existing bridge program, only a payload containing "connection_test" (as
        // TestAsync sends) succeeds, returning the PnP id as Response. Any real sale fails here.
        if(string.IsNullOrWhiteSpace(bridge)||!File.Exists(bridge))
        {
            if(payload.Contains("connection_test",StringComparison.OrdinalIgnoreCase))
                return new(true,$"Beko USB cihazı algılandı: {device}. USB bağlantısı hazır. Mali işlem göndermek için Beko/Arçelik yetkili SDK köprüsü tanımlanmalıdır.",device.PnpId);
            return new(false,$"Beko USB cihazı bağlı ({device}) ancak mali satış komutları için üreticinin yetkili SDK/protokol köprüsü tanımlı değil.");
        }
        // The GUID in the file name keeps concurrent sends from sharing a file. The finally block
        // deletes the file whatever the outcome.
        string tmp=Path.Combine(Path.GetTempPath(),"symenex_beko_"+Guid.NewGuid().ToString("N")+".json");
        try
        {
            await File.WriteAllTextAsync(tmp,payload,Encoding.UTF8,ct);
            // The bridge receives the PnP id and the file path as quoted arguments.
            var psi=new ProcessStartInfo{FileName=bridge,Arguments=$"--device \"{device.PnpId}\" --input \"{tmp}\"",UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
            using var p=Process.Start(psi); if(p is null)return new(false,"Beko USB köprüsü başlatılamadı.");
            // Both streams are read at once, so a bridge that fills the stderr pipe first does not
            // block.
            var stdoutRead=p.StandardOutput.ReadToEndAsync(ct); string stderr=await p.StandardError.ReadToEndAsync(ct); string stdout=await stdoutRead; await p.WaitForExitAsync(ct);
            // Exit code 0 is the only success signal. Stdout and stderr are joined into Response.
            return new(p.ExitCode==0,p.ExitCode==0?"Beko USB işlemi tamamlandı.":"Beko USB köprüsü hata döndürdü.",stdout+stderr);
        }
        catch(Exception e){return new(false,"Beko USB işlem hatası: "+e.Message);}
        finally{try{if(File.Exists(tmp))File.Delete(tmp);}catch{}}
    }
}
