/*
 * Registers three parts with Navisworks: a ribbon command handler, a startup watcher that logs
 * whether the ribbon tab appeared, and a license gate. The watcher polls the ribbon on a timer and
 * appends diagnostics to a log under local application data. Each command first calls
 * ReviewsDemoLicense.EnsureActive, which asks for a code if none is stored, checks it with a
 * server over HTTPS and stores it encrypted for the current user. Only after that check passes
 * does ExecuteCommand open the window, dialog, export or message that matches the command id.
 */
using System; using System.Drawing; using System.IO; using System.Diagnostics; using System.Windows.Forms; using System.Windows.Forms.Integration; using System.Xml.Linq; using Autodesk.Navisworks.Api; using Autodesk.Navisworks.Api.DocumentParts; using Autodesk.Navisworks.Api.Plugins; using Microsoft.Win32; using System.Security.Cryptography; using System.Text; using System.Windows; using System.Windows.Threading; using Autodesk.Windows; using System.Linq;
namespace SelsaVel.Navisworks.MELSALIX {
/// <summary>
/// Event-watcher plugin with no commands of its own: it starts a two-second timer on load and stops
/// it on unload.
/// </summary>
[Autodesk.Navisworks.Api.Plugins.Plugin("CybeTor.ReviewsTrial.Startup","SAL",DisplayName="CybeTor Reviews · Inicio")]
public sealed class ReviewsDemoStartup:EventWatcherPlugin { DispatcherTimer timer; int attempts;
 public override void OnLoaded(){ Write("Assembly loaded: "+GetType().Assembly.Location); timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)}; timer.Tick+=Probe; timer.Start(); }
 public override void OnUnloading(){ if(timer!=null)timer.Stop(); }
 /// <summary>
 /// Looks up the ribbon plugin record and the tab under either its qualified id or its bare id;
 /// when the ribbon is null, tab is null as well.
 /// </summary>
 void Probe(object sender,EventArgs e){ try{ var record=Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("CybeTor.ReviewsTrial.Ribbon.SAL") as CommandHandlerPluginRecord; var ribbon=ComponentManager.Ribbon; var tab=ribbon==null?null:ribbon.Tabs.FirstOrDefault(t=>t.Id=="CybeTor.ReviewsTrial.Ribbon.SAL.ID_SCReviewsDemoTab"||t.Id=="ID_SCReviewsDemoTab");
 // Logs on the first tick, when the tab is found, or once attempts reaches 8. Example with no tab:
 // tick 1 logs because attempts goes from 0 to 1, ticks 2 to 7 stay silent, and tick 8 makes
 // attempts 8, logs and stops, about 16 seconds after load.
 if(attempts++==0||tab!=null||attempts>=8){ Write("Registered: "+(record!=null)+"; Ribbon available: "+(ribbon!=null)+"; Tab: "+(tab==null?"(not found)":(tab.Title+"; Visible: "+tab.IsVisible)));
  if(record!=null)foreach(var layout in record.RibbonLayoutRecords)Write("Layout: "+layout.Xaml);
  if(ribbon!=null)Write("Ribbon tabs: "+string.Join(", ",ribbon.Tabs.Select(t=>t.Id)));}
 // Stops once the tab exists or after the eighth tick; an exception is logged and also stops the
 // timer, so a failing probe does not repeat.
 if(tab!=null||attempts>=8)timer.Stop(); }catch(Exception ex){Write(ex.ToString()); timer.Stop();}}
 /// <summary>
 /// Appends one line stamped in sortable date-time format, creating the folder if needed; I/O and
 /// access errors are swallowed so they never reach the caller.
 /// </summary>
 static void Write(string line){ try{var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CybeTor","ReviewsDemo"); Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir,"NavisworksCarga.log"),DateTime.Now.ToString("s")+" "+line+Environment.NewLine);}catch(IOException){}catch(UnauthorizedAccessException){}} }
// Command handler bound to ReviewsRibbon.xaml; each command id the ribbon can send is declared in
// the Command attributes that follow.
[Autodesk.Navisworks.Api.Plugins.Plugin("CybeTor.ReviewsTrial.Ribbon","SAL",DisplayName="CybeTor Reviews")][Autodesk.Navisworks.Api.Plugins.RibbonLayout("ReviewsRibbon.xaml")][Autodesk.Navisworks.Api.Plugins.Strings("ReviewsRibbon.name")]
[Autodesk.Navisworks.Api.Plugins.RibbonTab("ID_SCReviewsDemoTab",DisplayName="CybeTor Reviews")]
[Autodesk.Navisworks.Api.Plugins.Command("ID_IXDemoReview_New")][Autodesk.Navisworks.Api.Plugins.Command("ID_IXDemoReview_List")][Autodesk.Navisworks.Api.Plugins.Command("ID_IXDemoReview_Go")][Autodesk.Navisworks.Api.Plugins.Command("ID_IXDemoReview_Update")][Autodesk.Navisworks.Api.Plugins.Command("ID_IXDemoReview_Close")][Autodesk.Navisworks.Api.Plugins.Command("ID_IXDemoReview_Export")][Autodesk.Navisworks.Api.Plugins.Command("ID_IXDemoReview_Config")]
[Autodesk.Navisworks.Api.Plugins.Command("ID_SCData_Open")][Autodesk.Navisworks.Api.Plugins.Command("ID_SCData_Report")][Autodesk.Navisworks.Api.Plugins.Command("ID_SCData_Support")][Autodesk.Navisworks.Api.Plugins.Command("ID_SC_Equipos")][Autodesk.Navisworks.Api.Plugins.Command("ID_SC_Tuberias")][Autodesk.Navisworks.Api.Plugins.Command("ID_SC_Instrumentos")][Autodesk.Navisworks.Api.Plugins.Command("ID_SC_Estructuras")][Autodesk.Navisworks.Api.Plugins.Command("ID_SC_Civil")][Autodesk.Navisworks.Api.Plugins.Command("ID_SC_Dashboard")][Autodesk.Navisworks.Api.Plugins.Command("ID_SC_Historial")][Autodesk.Navisworks.Api.Plugins.Command("ID_SC_Reportes")][Autodesk.Navisworks.Api.Plugins.Command("ID_SC_Configuracion")][Autodesk.Navisworks.Api.Plugins.Command("ID_SC_Ayuda")]
public sealed class RibbonPlugin:CommandHandlerPlugin{public override int ExecuteCommand(string id,params string[] parameters){ if(!ReviewsDemoLicense.EnsureActive())return 0; if(id == "ID_SCData_Open"){var w=new DataManager.DataManagerWindow(); ElementHost.EnableModelessKeyboardInterop(w); w.Show(); w.Activate(); return 0;} if(id == "ID_SCData_Report"){DataManager.DataManagerReport.Export(Autodesk.Navisworks.Api.Application.ActiveDocument);return 0;}
 if(id == "ID_SCData_Support"){System.Windows.Forms.MessageBox.Show("CybeTor BIM · CybeTor · Ingeniería Digital Industrial\nSoporte de CybeTor Data Manager\n\nBase por proyecto, tablas, vínculos y estados.","Soporte CybeTor BIM");return 0;}
// Opens the project dialog modeless; only when it closes with Saved set does the review window
// open, so cancelling opens nothing further.
if(id=="ID_IXDemoReview_New"){var dialog=new Reviews.ReviewProjectDialog(false);Reviews.ReviewUi.EnableModelessKeyboard(dialog);dialog.Closed+=(s,e)=>{if(dialog.Saved){var w=new Reviews.ReviewWindow();Reviews.ReviewUi.EnableModelessKeyboard(w);w.Show();w.Activate();}};dialog.Show();dialog.Activate();return 0;}
if(id=="ID_IXDemoReview_List"||id=="ID_IXDemoReview_Go"||id=="ID_IXDemoReview_Update"||id=="ID_IXDemoReview_Close"){var w=new Reviews.ReviewWindow();Reviews.ReviewUi.EnableModelessKeyboard(w);w.Show();w.Activate();return 0;}
if(id=="ID_IXDemoReview_Export"){Reviews.ReviewActions.Export();return 0;}
if(id=="ID_IXDemoReview_Config"){var w=new Reviews.ReviewAdministrationWindow();Reviews.ReviewUi.EnableModelessKeyboard(w);w.Show();w.Activate();return 0;}
// The equipment module uses the parameterless constructor; the following calls pass a discipline
// to the same dashboard window.
if(id=="ID_SC_Equipos"){new Equipment.EquipmentDashboardWindow().Show();return 0;}
if(id=="ID_SC_Tuberias"){new Equipment.EquipmentDashboardWindow(Discipline.Tuberias).Show();return 0;}
if(id=="ID_SC_Instrumentos"){new Equipment.EquipmentDashboardWindow(Discipline.Instrumentos).Show();return 0;}
if(id=="ID_SC_Estructuras"){new Equipment.EquipmentDashboardWindow(Discipline.Estructuras).Show();return 0;}
if(id=="ID_SC_Civil"){new Equipment.EquipmentDashboardWindow(Discipline.Civil).Show();return 0;}
if(id=="ID_SC_Dashboard"){System.Windows.Forms.MessageBox.Show("El Dashboard General se habilitará cuando se integren todas las disciplinas.\n\nActualmente puede usar el dashboard profesional de Avance de equipos.","CybeTor BIM");return 0;}
// History, reports and color configuration are always called with Discipline.Equipos.
if(id=="ID_SC_Historial"){ModuleActions.ShowHistory(Discipline.Equipos);return 0;}
if(id=="ID_SC_Reportes"){ModuleActions.Export(Discipline.Equipos);return 0;}
if(id=="ID_SC_Configuracion"){ModuleActions.ConfigureColors(Discipline.Equipos);return 0;}
if(id=="ID_SC_Ayuda"){System.Windows.Forms.MessageBox.Show("CybeTor BIM · CybeTor · Ingeniería Digital Industrial\n\nSeleccione un módulo para gestionar el avance.\nEn Avance de equipos puede asignar porcentajes, registrar comentarios, consultar historial, actualizar colores y exportar el dashboard.","Ayuda CybeTor BIM");return 0;}
 return 0;}
 // Every command and tab stays visible and enabled regardless of document or selection; the only
 // check happens when a command runs.
 public override CommandState CanExecuteCommand(string id){return new CommandState{IsVisible=true,IsEnabled=true,IsChecked=false};}
 public override bool CanExecuteRibbonTab(string id){return true;}}

/// <summary>
/// Reads the stored code first; if empty, the form asks for one and cancelling returns false. The
/// server address comes from ServidorLicencias.txt beside the assembly, without a trailing slash
/// and with /api/licencia appended, and must use HTTPS. The fingerprint is the dashless hex SHA-256
/// of a fixed prefix plus the registry MachineGuid. A reply whose estado is not activa deletes the
/// stored file and returns false; activa rewrites the code under DPAPI for the current user. Any
/// exception, including a 5-second timeout, shows a message and returns false, keeping the file.
/// </summary>
static class ReviewsDemoLicense{static readonly string LicenseFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CybeTor","ReviewsDemo","licencia.bin");internal static bool EnsureActive(){string code=ReadCode();if(string.IsNullOrWhiteSpace(code)){using(var f=new LicenseForm()){if(f.ShowDialog()!=DialogResult.OK)return false;code=f.Code;}}try{string server=File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(ReviewsDemoLicense).Assembly.Location),"ServidorLicencias.txt")).Trim().TrimEnd('/')+"/api/licencia";var uri=new Uri(server);if(uri.Scheme!="https")throw new InvalidOperationException("El servidor debe usar HTTPS.");using(var machine=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))using(var sha=System.Security.Cryptography.SHA256.Create()){string machineId=Convert.ToString(machine.GetValue("MachineGuid"));string fp=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("CybeTor-Reviews-v1|"+machineId))).Replace("-","");var json=new System.Web.Script.Serialization.JavaScriptSerializer();byte[] data=Encoding.UTF8.GetBytes(json.Serialize(new{codigo=code,fingerprint=fp,producto="reviews"}));var req=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);req.Method="POST";req.ContentType="application/json";req.Timeout=5000;req.ReadWriteTimeout=5000;using(var stream=req.GetRequestStream())stream.Write(data,0,data.Length);string text;using(var response=req.GetResponse())using(var reader=new StreamReader(response.GetResponseStream()))text=reader.ReadToEnd();var result=json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(text);string status=Convert.ToString(result["estado"]);if(status!="activa"){if(File.Exists(LicenseFile))File.Delete(LicenseFile);System.Windows.Forms.MessageBox.Show("Licencia no activa: "+status,"CybeTor Reviews");return false;}Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));File.WriteAllBytes(LicenseFile,ProtectedData.Protect(Encoding.UTF8.GetBytes(code),null,DataProtectionScope.CurrentUser));return true;}}catch(Exception ex){System.Windows.Forms.MessageBox.Show("No se pudo validar la licencia con el servidor: "+ex.Message,"CybeTor Reviews");return false;}}
/// <summary>
/// Returns an empty string when the file is missing or cannot be decrypted for this user, which
/// makes EnsureActive prompt again.
/// </summary>
static string ReadCode(){try{return File.Exists(LicenseFile)?Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(LicenseFile),null,DataProtectionScope.CurrentUser)):"";}catch{return "";}}
/// <summary>
/// Code gives the trimmed text; AcceptButton and CancelButton map Enter and Esc to the OK and
/// Cancel dialog results.
/// </summary>
sealed class LicenseForm:System.Windows.Forms.Form{readonly System.Windows.Forms.TextBox code=new System.Windows.Forms.TextBox();internal string Code{get{return code.Text.Trim();}}internal LicenseForm(){Text="Activar CybeTor Reviews";Width=530;Height=230;StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;Controls.Add(new System.Windows.Forms.Label{Left=24,Top=22,Width=470,Text="Introduce el código de licencia para este equipo:"});code.SetBounds(24,58,462,30);Controls.Add(code);var ok=new System.Windows.Forms.Button{Text="Activar",Left=286,Top=110,Width=95,DialogResult=System.Windows.Forms.DialogResult.OK};var cancel=new System.Windows.Forms.Button{Text="Cancelar",Left=391,Top=110,Width=95,DialogResult=System.Windows.Forms.DialogResult.Cancel};Controls.Add(ok);Controls.Add(cancel);AcceptButton=ok;CancelButton=cancel;}}}}
