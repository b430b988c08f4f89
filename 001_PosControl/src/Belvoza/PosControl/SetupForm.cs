/*
 * Runs the terminal setup window, which enrols this PC with a website and imports signed emergency
 * unlocks. Enrol hashes the chosen POS executables and posts them with a fresh nonce. It verifies
 * the signed lease that comes back, then stops the BELVOZAPosControl service, writes journal.bin
 * and config.bin, and starts the service again. ImportUnlock checks an offline package against the
 * stored public key, shop, device and journal version. It rewrites the journal inside the same
 * stop/start bracket. Both handlers report a failure only by its exception type name in the status
 * label.
 */
using System; using System.IO; using System.Linq; using System.Net.Http; using System.Text.Json; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;
namespace Belvoza.PosControl;
sealed class SetupForm:Form{readonly TextBox origin=new(){Width=480},code=new(){Width=480,UseSystemPasswordChar=true},paths=new(){Width=480,Height=75,Multiline=true,ReadOnly=true};readonly Label status=new(){AutoSize=true,MaximumSize=new(500,0)};readonly Button enrol=new(){Text="Register this terminal / ลงทะเบียนเครื่อง",AutoSize=true};
internal SetupForm(){Text="BELVOZA POS Access Control v54 — Terminal Setup";Width=560;Height=560;StartPosition=FormStartPosition.CenterScreen;var p=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new(20),AutoScroll=true};Controls.Add(p);foreach(Control c in new Control[]{new Label{AutoSize=true,Text="SELRIMEX HTTPS website (e.g. https://your-domain)"},origin,new Label{AutoSize=true,Text="One-time enrolment code / รหัสลงทะเบียน 10 นาที"},code,new Label{AutoSize=true,Text="Choose actual Samba.Presentation.exe (not SambaPOSExt)"},paths})p.Controls.Add(c);
var choose=new Button{Text="Choose POS executable(s)…",AutoSize=true};p.Controls.Add(choose);p.Controls.Add(enrol);
var recover=new Button{Text="Import signed emergency unlock…",AutoSize=true};p.Controls.Add(recover);p.Controls.Add(new Label{AutoSize=true,MaximumSize=new(500,0),Text="No SQL or GraphQL credentials are needed. Suspension closes NEW launches only. This watcher is post-start and requires real Windows acceptance. Windows administrators can disable it."});p.Controls.Add(status);
// Prefills the origin and paths from any saved configuration; the enrolment code is never restored
// and must be typed each time.
var saved=Storage.Read<Configuration>("config.bin");if(saved is not null){origin.Text=saved.Origin;paths.Text=string.Join(Environment.NewLine,saved.Bindings.Select(x=>x.Path));}
// The dialog filter only narrows what can be picked; Enrol checks the file name again after
// canonicalising the path.
choose.Click+=(_,_)=>{using var d=new OpenFileDialog{Filter="SambaPOS executable|Samba.Presentation.exe",Multiselect=true};if(d.ShowDialog(this)==DialogResult.OK)paths.Text=string.Join(Environment.NewLine,d.FileNames);};enrol.Click+=async(_,_)=>await Enrol();recover.Click+=async(_,_)=>await ImportUnlock();
}
/// <summary>
/// Exit code 1062 (service not active) counts as success for stop. The code then polls the service
/// state every 500 ms up to 40 times, about 20 seconds, for Windows state 1 (stopped) or 4
/// (running).
/// </summary>
static async Task Service(string action){using var p=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"sc.exe"))
{ArgumentList={action,"BELVOZAPosControl"},UseShellExecute=false,CreateNoWindow=true});if(p is not null)await p.WaitForExitAsync();if(p is null||(p.ExitCode!=0&&!(action=="stop"&&p.ExitCode==1062)))throw new InvalidOperationException("Service operation failed.");uint[]want=action=="stop"?[1]:[4];for(int i=0;i<40;i++){if(want.Contains(Native.ServiceState()))return;await Task.Delay(500);}throw new TimeoutException("Service operation timed out.");}
/// <summary>
/// Blank lines are skipped, and each path is canonicalised before the name check and hashing, so
/// the stored path is the resolved one.
/// </summary>
async Task Enrol(){enrol.Enabled=false;try{var bindings=new System.Collections.Generic.List<Binding>();foreach(var path in paths.Lines.Where(s=>!string.IsNullOrWhiteSpace(s))){var c=Native.Canonical(path);if(!string.Equals(Path.GetFileName(c),"Samba.Presentation.exe",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Select actual POS.");using var stream=File.OpenRead(c);bindings.Add(new(c,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant()));}
// The random nonce goes out with the request and is passed to Verify, so only a lease answering
// this request is accepted.
if(bindings.Count is <1 or>5)throw new InvalidDataException("Choose 1–5 paths.");var nonce=Guid.NewGuid().ToString();var id=Storage.DeviceId();var host=DeviceApi.Origin(origin.Text.Trim());using var http=DeviceApi.Create();var response=await DeviceApi.Post(http,host,"enrol",new{deviceId=id,nonce,enrollmentCode=code.Text.Trim(),computerName=Environment.MachineName,appVersion="54.0.0",bindings=bindings.Select(b=>new{path=b.Path,sha256=b.Sha256})},null,CancellationToken.None);
var package=JsonSerializer.Deserialize<SignedLease>(response.GetProperty("lease"),Policy.Json)??throw new InvalidDataException();var shop=response.GetProperty("shopId").GetString()??throw new InvalidDataException();
// For a first enrolment the key inside the package is trusted, with a minimum version of 0.
long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();var lease=Policy.Verify(package,package.PublicKey,shop,id,0,now,nonce,true);
// Re-enrolment is allowed only if key, origin and shop all match the existing configuration.
// Otherwise nothing is written.
var previous=Storage.Read<Configuration>("config.bin");if(previous is not null&&(previous.PublicKey!=package.PublicKey||previous.Origin!=host||previous.ShopId!=shop))throw new System.Security.Cryptography.CryptographicException("Existing terminal identity/origin cannot be silently replaced.");
// The service is stopped before both files are written and started afterwards, so it only sees the
// new journal and config together.
await Service("stop");Storage.Save("journal.bin",new Journal{Package=package,HighestVersion=lease.Version,ObservedUtc=now});Storage.Save("config.bin",new Configuration(host,id,shop,response.GetProperty("deviceToken").GetString(),package.PublicKey,bindings));await Service("start");code.Clear();status.Text="Registered. Check the device health on the SELRIMEX website. Feature remains inactive while the server flag is OFF.";}
catch(Exception ex){status.Text="Registration failed: "+ex.GetType().Name+". Check code, website, Windows time and administrator permissions. No POS files were changed.";}finally{enrol.Enabled=true;}}
/// <summary>
/// Files over 131072 bytes are rejected. A package may be bare or wrapped in an "unlock" property.
/// A clock more than 300 seconds behind the journal's last observed time, or a rejected journal,
/// blocks import. The unlock must still be in force, and ObservedUtc never moves backwards.
/// </summary>
async Task ImportUnlock(){try{var config=Storage.Read<Configuration>("config.bin")??throw new InvalidDataException();using var picker=new OpenFileDialog{Filter="Signed emergency package|*.json"};if(picker.ShowDialog(this)!=DialogResult.OK)return;if(new FileInfo(picker.FileName).Length>131072)throw new InvalidDataException();using var doc=JsonDocument.Parse(File.ReadAllText(picker.FileName));var root=doc.RootElement;var value=root.TryGetProperty("unlock",out var u)?u:root;var package=JsonSerializer.Deserialize<SignedLease>(value,Policy.Json)??throw new InvalidDataException();var journal=Storage.Read<Journal>("journal.bin")??throw new InvalidDataException();var now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();if(now+300<journal.ObservedUtc||journal.AuthenticationRejected)throw new InvalidDataException();var lease=Policy.Verify(package,config.PublicKey,config.ShopId,config.DeviceId,journal.HighestVersion,now,null,true);if(lease.EmergencyUntil is null||lease.EmergencyUntil<=now)throw new InvalidDataException();await Service("stop");journal.Emergency=package;journal.HighestVersion=lease.Version;journal.ObservedUtc=Math.Max(now,journal.ObservedUtc);journal.Package=package;Storage.Save("journal.bin",journal);await Service("start");status.Text="Signed temporary recovery imported; expires "+DateTimeOffset.FromUnixTimeSeconds(lease.EmergencyUntil.Value).ToLocalTime()+".";}catch(Exception ex){status.Text="Recovery rejected: "+ex.GetType().Name+". Obtain a fresh signed package from SELRIMEX; check device and Windows time.";}}
}
