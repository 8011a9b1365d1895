/*
 * Window that lists all stored reviews with a text search and deletion. Refresh reloads the
 * records and the project header from the store. ApplyFilter rebuilds the grid rows from the
 * in-memory list. DeleteClick removes a record from that list, saves the whole list and refreshes.
 */
using System; using System.Linq; using System.Collections.Generic; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using SelsaVel.Navisworks.MELSALIX.Controls;
namespace SelsaVel.Navisworks.MELSALIX.Reviews
{
 public partial class ReviewAdministrationWindow:SCWindow
 {
  /// <summary>
  /// Snapshot taken by Refresh. Deleting saves this list, so the store is replaced with the
  /// snapshot minus the removed review.
  /// </summary>
  List<ReviewRecord> records=new List<ReviewRecord>();
  public ReviewAdministrationWindow(){InitializeComponent();ShowActivated=true;}
  void WindowLoaded(object sender,RoutedEventArgs e){ReviewUi.Apply(this);Refresh();}
  void Refresh(){records=ReviewStore.Load();var project=ReviewStore.LoadProject();ProjectInfoText.Text=project.ProjectName+" · "+project.ReviewName+" · Archivo: "+ReviewStore.ProjectFile;ApplyFilter();}
  void SearchChanged(object sender,TextChangedEventArgs e){ApplyFilter();}
  /// <summary>
  /// Skips work while the grid does not exist yet. The trimmed, lowercased query is searched as a
  /// substring of the fields joined by spaces, so a match can span two adjacent fields. Rows are
  /// shown newest Created first, and the count re-runs the filter.
  /// </summary>
  void ApplyFilter(){if(ReviewsGrid==null)return;string q=(SearchBox.Text??"").Trim().ToLowerInvariant();IEnumerable<ReviewRecord> filtered=records;if(q.Length>0)filtered=filtered.Where(x=>(x.Number+" "+x.ProjectReviewName+" "+x.Title+" "+x.Discipline+" "+x.State+" "+x.Responsible).ToLowerInvariant().Contains(q));ReviewsGrid.ItemsSource=filtered.OrderByDescending(x=>x.Created).Select(x=>new Row{Record=x}).ToList();SummaryText.Text=filtered.Count()+" revisión(es)";}
  void RefreshClick(object sender,RoutedEventArgs e){Refresh();}
  /// <summary>
  /// Every record with the selected Id is removed. After saving, Refresh reloads from the store
  /// rather than reusing the edited list.
  /// </summary>
  void DeleteClick(object sender,RoutedEventArgs e){var row=ReviewsGrid.SelectedItem as Row;if(row==null){MessageBox.Show("Seleccione primero la revisión que desea eliminar.","Administración de revisiones",MessageBoxButton.OK,MessageBoxImage.Information);return;}var result=MessageBox.Show("Se eliminará la revisión "+row.Number+" y su historial de seguimiento.\n\nEl modelo, la vista guardada y las capturas locales no se modificarán.\n\n¿Desea continuar?","Eliminar revisión",MessageBoxButton.YesNo,MessageBoxImage.Warning);if(result!=MessageBoxResult.Yes)return;records.RemoveAll(x=>x.Id==row.Record.Id);ReviewStore.Save(records);Refresh();}
  void CloseClick(object sender,RoutedEventArgs e){Close();}
  /// <summary>
  /// Read-only wrapper used for grid binding. Created shows empty text when the date is
  /// DateTime.MinValue.
  /// </summary>
  sealed class Row{public ReviewRecord Record;public string Number{get{return Record.Number;}}public string Session{get{return Record.ProjectReviewName;}}public string Title{get{return Record.Title;}}public string Discipline{get{return Record.Discipline;}}public string State{get{return Record.State;}}public string Responsible{get{return Record.Responsible;}}public string Created{get{return Record.Created==DateTime.MinValue?"":Record.Created.ToString("dd/MM/yyyy HH:mm");}}}
 }
}
