/*
 * Shows the review findings of a Navisworks add-in in one window, with headline counts, search and
 * filters, and a detail pane for the selected finding. Reload pulls records and project data from
 * ReviewStore, recomputes the metrics, then lets ApplyFilter rebuild the grid. Setting the grid
 * selection raises ReviewSelectionChanged, which fills the detail pane through ShowDetails. The
 * records list and the grid selection are the shared state. Each editing dialog calls Reload after
 * it reports a save, and the selected finding is kept by matching its Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
namespace SelsaVel.Navisworks.MELSALIX.Reviews { public partial class ReviewWindow:SelsaVel.Navisworks.MELSALIX.Controls.SCWindow {
/// <summary>
/// Holds the full loaded set, and the grid shows a filtered copy wrapped in Row objects; metrics
/// are always counted over this full set, not the filtered one.
/// </summary>
List<ReviewRecord> records=new List<ReviewRecord>(); public ReviewWindow(){InitializeComponent(); ShowActivated=true;}
/// <summary>
/// BeginInvoke queues ReviewUi.Apply so it runs after this Loaded handler and the first Reload have
/// returned, not inside them.
/// </summary>
void WindowLoaded(object s,RoutedEventArgs e){Reload(); Dispatcher.BeginInvoke(new Action(()=>ReviewUi.Apply(this)),DispatcherPriority.Loaded);}
// --- Datos y metricas ---
string Selected(ComboBox box){var sel=box.SelectedItem as ComboBoxItem; return sel==null?"":sel.Content.ToString();}
/// <summary>
/// The selected Id is read before records is replaced, because the reloaded objects are new
/// instances, so ApplyFilter can find the old selection only by Id.
/// </summary>
void Reload(){var preserveId=(Current()==null?"":Current().Id); records=ReviewStore.Load(); var project=ReviewStore.LoadProject(); ProjectSummaryText.Text=project.ProjectName+" · "+project.ReviewName+" · "+project.Stage+" % · Revisor: "+project.Reviewer; UpdateMetrics(); ApplyFilter(preserveId);SummaryText.Text=records.Count+" hallazgo(s) registrados · Seleccione uno para consultar su evidencia y trazabilidad.";}
/// <summary>
/// Overdue counts only open findings whose due date is strictly before today; one due today is not
/// overdue. Verified findings are counted even though IsClosed treats them as open.
/// </summary>
void UpdateMetrics(){int open=records.Count(r=>!IsClosed(r)); int due=records.Count(r=>r.DueDate.HasValue&&r.DueDate.Value.Date<DateTime.Today&&!IsClosed(r)); int verified=records.Count(r=>string.Equals(r.State,"Verificada",StringComparison.OrdinalIgnoreCase));OpenMetricText.Text=open.ToString(); DueMetricText.Text=due.ToString(); VerifyMetricText.Text=verified.ToString();}
/// <summary>
/// Only Cerrada and Cancelada, compared without case, count as closed; every other state, including
/// Verificada, counts as open.
/// </summary>
static bool IsClosed(ReviewRecord r){return string.Equals(r.State,"Cerrada",StringComparison.OrdinalIgnoreCase)||string.Equals(r.State,"Cancelada",StringComparison.OrdinalIgnoreCase);}
/// <summary>
/// Returns early when called before the grid exists, because there is nothing to fill yet.
/// </summary>
void ApplyFilter(string preserveId=""){if(ReviewGrid==null) return; string q=(SearchBox.Text??"").Trim().ToLowerInvariant();
string state=Selected(StateFilter), priority=Selected(PriorityFilter), discipline=Selected(DisciplineFilter);
IEnumerable<ReviewRecord> subset=records;
// The search joins number, title, discipline, responsible, description and every element's tag and
// name, then looks for a lowercase substring. For example, "mep" matches a record whose discipline
// is "MEP".
if(q.Length>0) subset=subset.Where(r=>(r.Number+" "+r.Title+" "+r.Discipline+" "+r.Responsible+" "+r.Description+" "+string.Join(" ",r.Elements.Select(x=>x.Tag+" "+x.Name))).ToLowerInvariant().Contains(q));
if(!string.IsNullOrWhiteSpace(state)&&!state.StartsWith("Todos")) subset=subset.Where(r=>string.Equals(r.State,state,StringComparison.OrdinalIgnoreCase));
if(!string.IsNullOrWhiteSpace(priority)&&!priority.StartsWith("Todas")) subset=subset.Where(r=>string.Equals(r.Priority,priority,StringComparison.OrdinalIgnoreCase));
if(!string.IsNullOrWhiteSpace(discipline)&&!discipline.StartsWith("Todas")) subset=subset.Where(r=>string.Equals(r.Discipline,discipline,StringComparison.OrdinalIgnoreCase));
// Newest findings come first, by Created.
var rows=subset.OrderByDescending(r=>r.Created).Select(r=>new Row{Record=r}).ToList();
ReviewGrid.ItemsSource=rows; IssueListHeader.Text="HALLAZGOS · "+rows.Count; EmptyListText.Visibility=rows.Count==0?Visibility.Visible:Visibility.Collapsed;
// Keeps the previous finding if it survived the filter, otherwise takes the first row; with no
// rows the detail pane is cleared. Setting SelectedItem raises ReviewSelectionChanged, which shows
// the details.
var selected=rows.FirstOrDefault(x=>x.Record.Id==preserveId)??rows.FirstOrDefault(); ReviewGrid.SelectedItem=selected; if(selected!=null) ReviewGrid.ScrollIntoView(selected); else ClearDetails();}
/// <summary>
/// Captures the current selection before ApplyFilter replaces the grid's rows and loses it.
/// </summary>
void FilterChanged(object s,EventArgs e){if(ReviewGrid==null) return; var preserve=Current(); ApplyFilter(preserve==null?"":preserve.Id);}
// --- Gestion de hallazgos ---
ReviewRecord Current(){if(ReviewGrid==null) return null; var row=ReviewGrid.SelectedItem as Row; return row==null?null:row.Record;}
/// <summary>
/// Also raised when ApplyFilter swaps rows or sets the selection; a null Current leads to
/// ClearDetails.
/// </summary>
void ReviewSelectionChanged(object s,SelectionChangedEventArgs e){ShowDetails(Current());}
/// <summary>
/// Collapses the detail panels that ShowDetails makes visible again, so the empty state shows only
/// the placeholder texts.
/// </summary>
void ClearDetails(){DetailNumberText.Text="SIN HALLAZGO SELECCIONADO"; DetailTitleText.Text="Seleccione un hallazgo"; DetailStateText.Text=""; DetailPriorityText.Text=""; DescriptionText.Text="Use los filtros o cree un nuevo hallazgo para comenzar la coordinación.";ActionText.Text=""; ResponsibleText.Text="—"; LocationText.Text="—"; DetailDueText.Text=""; HistoryGrid.ItemsSource=null; ActivityCountText.Text=""; DetailChips.Visibility=Visibility.Collapsed; DetailDuePanel.Visibility=Visibility.Collapsed; ActionPanel.Visibility=Visibility.Collapsed; InfoPanel.Visibility=Visibility.Collapsed; DetailDivider.Visibility=Visibility.Collapsed; ActivityPanel.Visibility=Visibility.Collapsed; CapturePreview.Source=null; CaptureEmptyText.Visibility=Visibility.Visible; ElementText.Text="Sin elemento relacionado"; ModelText.Text=""; DisciplineText.Text="";}
void ShowDetails(ReviewRecord r){if(r==null){ClearDetails();return;}
// Restaurar layout completo al seleccionar
DetailChips.Visibility=Visibility.Visible; DetailDuePanel.Visibility=Visibility.Visible; ActionPanel.Visibility=Visibility.Visible; InfoPanel.Visibility=Visibility.Visible; DetailDivider.Visibility=Visibility.Visible; ActivityPanel.Visibility=Visibility.Visible;
// A temporary Row reuses the grid's label and colour logic for the chips. Location lists at most
// the first two elements, using the tag or else the name. History is shown newest first. The
// preview is cleared before loading so an earlier image never lingers. OnLoad reads the whole
// image at EndInit, and any load failure leaves the placeholder visible.
var row=new Row{Record=r}; DetailNumberText.Text=r.Number+" · "+(string.IsNullOrWhiteSpace(r.Discipline)?"Coordinación":r.Discipline); DetailTitleText.Text=r.Title; DetailStateText.Text=row.StateLabel; DetailPriorityText.Text=row.PriorityLabel; DetailStateChip.Background=row.StateBrush; DetailPriorityChip.Background=row.PriorityBrush; DescriptionText.Text=string.IsNullOrWhiteSpace(r.Description)?"Sin descripción registrada.":r.Description; ActionText.Text=string.IsNullOrWhiteSpace(r.RequiredAction)?"Sin acción requerida registrada.":r.RequiredAction; ResponsibleText.Text=string.IsNullOrWhiteSpace(r.Responsible)?"Sin asignar":r.Responsible; DetailDueText.Text=DueText(r); var first=r.Elements.FirstOrDefault(); ElementText.Text=first==null?"Sin elemento relacionado":(string.IsNullOrWhiteSpace(first.Tag)?first.Name:first.Tag); ModelText.Text=first==null?"La incidencia fue registrada sin selección de modelo.":"Modelo: "+first.SourceFile; DisciplineText.Text="Disciplina: "+(string.IsNullOrWhiteSpace(r.Discipline)?"General":r.Discipline)+" · "+r.Elements.Count+" elemento(s)"; LocationText.Text=r.Elements.Count==0?"Sin selección de modelo":string.Join(", ",r.Elements.Take(2).Select(x=>string.IsNullOrWhiteSpace(x.Tag)?x.Name:x.Tag)); var history=r.History.OrderByDescending(x=>x.Date).Select(x=>new HistoryRow{Summary=Summary(x),Meta=x.Date.ToString("dd MMM yyyy · HH:mm")+" · "+(string.IsNullOrWhiteSpace(x.User)?"Sistema":x.User)}).ToList(); HistoryGrid.ItemsSource=history; ActivityCountText.Text=history.Count+" movimiento(s)"; CapturePreview.Source=null; CaptureEmptyText.Visibility=Visibility.Visible; if(File.Exists(r.CapturePath)){try{var bmp=new BitmapImage();bmp.BeginInit();bmp.UriSource=new Uri(r.CapturePath);bmp.CacheOption=BitmapCacheOption.OnLoad;bmp.EndInit();CapturePreview.Source=bmp;CaptureEmptyText.Visibility=Visibility.Collapsed;}catch{} }}
/// <summary>
/// Only dates are compared. A due date of yesterday gives days = -1 and the suffix " · Vencido 1
/// día(s)"; today gives " · Vence hoy"; three days ahead gives " · 3 día(s)".
/// </summary>
string DueText(ReviewRecord r){if(!r.DueDate.HasValue) return "Sin fecha compromiso"; int days=(r.DueDate.Value.Date-DateTime.Today).Days; string suffix=days<0?" · Vencido "+Math.Abs(days)+" día(s)":days==0?" · Vence hoy":" · "+days+" día(s)";return "Compromiso: "+r.DueDate.Value.ToString("dd MMM yyyy")+suffix;}
/// <summary>
/// Uses the change text, or a default when it is blank, and appends the comment only when one
/// exists.
/// </summary>
string Summary(ReviewHistoryEntry h){string s=string.IsNullOrWhiteSpace(h.Changes)?"Seguimiento registrado":h.Changes; if(!string.IsNullOrWhiteSpace(h.Comment)) s+=" · "+h.Comment; return s;}
void NewClick(object s,RoutedEventArgs e){var dlg=new ReviewEditorDialog(""); ReviewUi.EnableModelessKeyboard(dlg);
// The editor is modeless, so reloading waits for its Closed event and runs only if it reports that
// a finding was created.
dlg.Closed+=(a,b)=>{if(dlg.ReviewCreated) Reload();}; dlg.Show(); dlg.Activate();}
void ProjectClick(object s,RoutedEventArgs e){var dlg=new ReviewProjectDialog(false); ReviewUi.EnableModelessKeyboard(dlg);
// Both project buttons open the same dialog and differ only in the flag passed in; either reloads
// only when the dialog reports Saved.
dlg.Closed+=(a,b)=>{if(dlg.Saved) Reload();}; dlg.Show(); dlg.Activate();} void NewReviewClick(object s,RoutedEventArgs e){var dlg=new ReviewProjectDialog(true); ReviewUi.EnableModelessKeyboard(dlg);
dlg.Closed+=(a,b)=>{if(dlg.Saved) Reload();}; dlg.Show(); dlg.Activate();}
/// <summary>
/// Needs an active document with at least one model. The captured image path goes to a new editor,
/// and any failure, including the missing model, is shown as a message box.
/// </summary>
void CaptureClick(object s,RoutedEventArgs e){try{Document doc=Autodesk.Navisworks.Api.Application.ActiveDocument;if(doc==null||doc.Models.Count==0)throw new InvalidOperationException("No hay un modelo abierto.");string path=ReviewCaptureService.Capture(doc,"HALLAZGO","Vista_actual","");var dlg=new ReviewEditorDialog(path);ReviewUi.EnableModelessKeyboard(dlg);
dlg.Closed+=(a,b)=>{if(dlg.ReviewCreated) Reload();};dlg.Show();dlg.Activate();}catch(Exception ex){MessageBox.Show(ex.Message,"INteghra-X Reviews");}}
void GoClick(object s,RoutedEventArgs e){var r=Current(); if(r==null) MessageBox.Show("Seleccione un hallazgo.","INteghra-X Reviews"); else ReviewActions.GoTo(r);}
/// <summary>
/// Unlike the other dialogs, the update dialog is modal and owned by this window, and reloads only
/// when it returns true.
/// </summary>
void UpdateClick(object s,RoutedEventArgs e){var r=Current(); if(r==null){MessageBox.Show("Seleccione un hallazgo.","INteghra-X Reviews");return;} var dlg=new ReviewUpdateDialog(r){Owner=this};if(dlg.ShowDialog()==true)Reload();}
/// <summary>
/// Closes the finding only after a Yes answer, then reloads so the metrics and filters reflect the
/// new state.
/// </summary>
void CloseReviewClick(object s,RoutedEventArgs e){var r=Current(); if(r==null){MessageBox.Show("Seleccione un hallazgo.","INteghra-X Reviews");return;} if(MessageBox.Show("¿Desea cerrar "+r.Number+"?","INteghra-X Reviews",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes){ReviewActions.Close(r);Reload();}}
void CloseWindowClick(object s,RoutedEventArgs e){Close();}
// --- Redimensionado ---
void ResizeGripDragDelta(object sender,DragDeltaEventArgs e){Width=Math.Max(MinWidth,ActualWidth+e.HorizontalChange);Height=Math.Max(MinHeight,ActualHeight+e.VerticalChange);}
/// <summary>
/// Adapts a record for binding: a blank discipline shows "Sin disciplina", and a null state or
/// priority falls back to "Abierta" or "Media".
/// </summary>
private sealed class Row{public ReviewRecord Record; public string Number{get{return Record.Number;}} public string Title{get{return Record.Title;}} public string Discipline{get{return string.IsNullOrWhiteSpace(Record.Discipline)?"Sin disciplina":Record.Discipline;}} public string StateLabel{get{return (Record.State??"Abierta").ToUpperInvariant();}} public string PriorityLabel{get{return "PRIORIDAD "+(Record.Priority??"Media").ToUpperInvariant();}} public System.Windows.Media.Brush StateBrush{get{return StateColor(Record.State);}} public System.Windows.Media.Brush PriorityBrush{get{return PriorityColor(Record.Priority);}}
/// <summary>
/// Returns a new brush on every call.
/// </summary>
static System.Windows.Media.Brush B(byte r, byte g, byte b) {return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r,g,b));}
/// <summary>
/// Matching is lowercase and accepts accented and unaccented spellings. Any state not listed, such
/// as abierta, cancelada or null, takes the default colour.
/// </summary>
static System.Windows.Media.Brush StateColor(string value) {switch((value??"").ToLowerInvariant()){case "en atención":case "en revision":case "en revisión":return B(157,105,28); case "verificada": case "corregida":return B(46,129,85); case "cerrada":return B(71,91,101); case "respondida":return B(49,106,129); default:return B(25,100,143);}}
/// <summary>
/// Any priority not listed, including media and null, takes the default colour.
/// </summary>
static System.Windows.Media.Brush PriorityColor(string value) {switch((value??"").ToLowerInvariant()){case "crítica":case "critica":return B(145,47,54); case "alta":return B(113,52,58); case "baja":return B(29,97,119); default:return B(108,82,24);}}
 } private sealed class HistoryRow{public string Summary{get;set;} public string Meta{get;set;}}
 }}
