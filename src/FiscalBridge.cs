/*
 * Chooses a fiscal-device adapter from the saved settings and sends queued fiscal payloads or a
 * connection test through it. Every adapter implements SendAsync and answers with a
 * FiscalSendResult. CreateAdapter reads the settings on each call, so a changed setting applies to
 * the next batch or test. ProcessPendingAsync sends up to 20 pending queue rows in ascending id
 * order and marks each one sent or error.
 */
namespace ZenmeDex;
using System.Text;using System.Text.Json;
/// <summary>
/// Response defaults to empty. The TCP adapter reads no reply, so it leaves Response empty.
/// </summary>
public sealed record FiscalSendResult(bool Success,string Message,string Response="");
/// <summary>
/// Sends the key as a Bearer token when it is set, with a 20-second timeout.
/// </summary>
public sealed class RestFiscalAdapter(string url,string key):IFiscalAdapter{public string Name=>"Genel REST JSON Köprüsü";public async Task<FiscalSendResult> SendAsync(string payload,CancellationToken ct=default){if(!Uri.TryCreate(url,UriKind.Absolute,out var uri))return new(false,"API URL geçersiz.");using var h=new HttpClient{Timeout=TimeSpan.FromSeconds(20)};if(!string.IsNullOrWhiteSpace(key))h.DefaultRequestHeaders.TryAddWithoutValidation("Authorization","Bearer "+key);using var c=new StringContent(payload,Encoding.UTF8,"application/json");try{using var r=await h.PostAsync(uri,c,ct);var t=await r.Content.ReadAsStringAsync(ct);return new(r.IsSuccessStatusCode,r.IsSuccessStatusCode?"Cihaza/ara servise gönderildi.":"HTTP "+(int)r.StatusCode,t);}catch(Exception e){return new(false,e.Message);}}}
/// <summary>
/// Success only means the bytes were written. A trailing newline ends the payload, and no reply is
/// read.
/// </summary>
public sealed class TcpFiscalAdapter(string host,int port):IFiscalAdapter{public string Name=>"Genel TCP/IP Köprüsü";public async Task<FiscalSendResult> SendAsync(string payload,CancellationToken ct=default){try{using var client=new System.Net.Sockets.TcpClient();await client.ConnectAsync(host,port,ct);var bytes=Encoding.UTF8.GetBytes(payload+"\n");await client.GetStream().WriteAsync(bytes,ct);return new(true,"TCP/IP köprüsüne gönderildi.");}catch(Exception e){return new(false,e.Message);}}}
/// <summary>
/// Always fails, naming the connection type, for connections that no other adapter handles.
/// </summary>
public sealed class VendorSdkFiscalAdapter(string connection):IFiscalAdapter{public string Name=>"Üretici SDK Adaptörü";public Task<FiscalSendResult> SendAsync(string payload,CancellationToken ct=default)=>Task.FromResult(new FiscalSendResult(false,connection+" bağlantısı için cihaz üreticisinin yetkili SDK/protokol eklentisi kurulmalıdır."));}
/// <summary>
/// Checks run in order: Beko brand with USB, then Beko with API or REST, then any brand with API or
/// REST, then TCP; anything else falls to the SDK adapter. Example: brand "Arçelik" with connection
/// "USB Kablo" gives the Beko USB adapter, while Beko with TCP gets the generic TCP adapter.
/// fiscal_ip is the default for fiscal_api_url, and TCP uses that value as the host. A port that
/// fails to parse or is not positive becomes 9100.
/// </summary>
public static class FiscalBridge{public static IFiscalAdapter CreateAdapter(){var brand=Db.Setting("fiscal_brand","");var conn=Db.Setting("fiscal_connection","REST API");var url=Db.Setting("fiscal_api_url",Db.Setting("fiscal_ip",""));var key=Db.SecretSetting("fiscal_api_key","");if(BekoIntegration.IsBeko(brand)){if(conn.Contains("USB",StringComparison.OrdinalIgnoreCase))return new BekoUsbFiscalAdapter();if(conn.Contains("API",StringComparison.OrdinalIgnoreCase) || conn.Contains("REST",StringComparison.OrdinalIgnoreCase))return new BekoApiFiscalAdapter(url,key,Db.Setting("fiscal_api_username",""),Db.SecretSetting("fiscal_api_password",""),Db.Setting("fiscal_merchant_id",""),Db.Setting("fiscal_terminal_id",""));}if(conn.Contains("API",StringComparison.OrdinalIgnoreCase) || conn.Contains("REST",StringComparison.OrdinalIgnoreCase))return new RestFiscalAdapter(url,key);if(conn.Contains("TCP",StringComparison.OrdinalIgnoreCase)){int.TryParse(Db.Setting("fiscal_port","9100"),out var p);return new TcpFiscalAdapter(url,p<=0?9100:p);}return new VendorSdkFiscalAdapter(conn);}
 /// <summary>
 /// Does nothing unless fiscal_auto_send is "1". A thrown send becomes an error result, so one bad
 /// row does not stop the batch. Rows marked error are not picked up again by the pending query.
 /// The stored response joins the message and body.
 /// </summary>
 public static async Task ProcessPendingAsync(){if(Db.Setting("fiscal_auto_send","0")!="1")return; var adapter=CreateAdapter(); var rows=Db.Table("SELECT id,payload FROM fiscal_queue WHERE status='pending' ORDER BY id LIMIT 20"); foreach(System.Data.DataRow r in rows.Rows){long id=Convert.ToInt64(r["id"]);var payload=Convert.ToString(r["payload"])??"{}";FiscalSendResult res;try{res=await adapter.SendAsync(payload);}catch(Exception e){res=new(false,e.Message);}string status=res.Success?"sent":"error"; Db.Execute("UPDATE fiscal_queue SET status='"+status+"',response='"+Esc(res.Message+" "+res.Response)+"',sent_at=datetime('now') WHERE id="+id);}}
 /// <summary>
 /// The payload type "connection_test" lets the Beko USB adapter report success even without a
 /// bridge.
 /// </summary>
 public static async Task<FiscalSendResult> TestAsync(){try{var adapter=CreateAdapter();var payload=JsonSerializer.Serialize(new{type="connection_test",app="SYMENEX POS",brand=Db.Setting("fiscal_brand",""),model=Db.Setting("fiscal_model",""),time=DateTime.Now});return await adapter.SendAsync(payload);}catch(Exception e){return new(false,e.Message);}}
/// <summary>
/// Doubles single quotes for use inside an SQL string literal; null becomes empty.
/// </summary>
static string Esc(string s)=>(s??"").Replace("'","''");}
