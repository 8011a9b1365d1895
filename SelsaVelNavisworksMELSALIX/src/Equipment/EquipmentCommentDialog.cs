/*
 * Builds a Topmost WPF dialog in which the user gathers Navisworks model items for one discipline
 * and percentage, writes a comment and requests a save. Both the document's selection-changed
 * event and a 300 ms timer feed AddCurrentSelection. That method appends newly selected items,
 * deduplicated by ModelData.Id, then writes the accumulated set back as the model selection. The
 * synchronizingSelection flag stops that write-back from feeding itself. Every list change goes
 * through UpdateList, which redraws the list and reapplies a temporary colour override in the
 * percentage's colour. Saving is delegated to SaveRequested, and the dialog closes only when it
 * reports success.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using SelsaVel.Navisworks.MELSALIX.Controls;
namespace SelsaVel.Navisworks.MELSALIX.Equipment
{
 /// <summary>
 /// accumulated and ids are kept in step: ids holds the case-insensitive id of each accumulated
 /// item and is what rejects duplicates. previewed holds exactly the items that currently carry a
 /// temporary colour, so they can be reset.
 /// </summary>
 internal sealed class EquipmentCommentDialog:SCWindow{private readonly Document document;private readonly TextBox comment=new TextBox();private readonly ListBox selectedList=new ListBox();private readonly TextBlock countText=new TextBlock();private readonly ModelItemCollection accumulated=new ModelItemCollection();private readonly ModelItemCollection previewed=new ModelItemCollection();private readonly HashSet<string> ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);private readonly DispatcherTimer selectionTimer=new DispatcherTimer();private readonly Brush accentBrush;private readonly Autodesk.Navisworks.Api.Color previewColor;private bool synchronizingSelection;
  /// <summary>
  /// With several subscribers, a multicast invocation returns only the last handler's result.
  /// </summary>
  internal delegate bool SaveHandler(ModelItemCollection items,string comment);
  internal event SaveHandler SaveRequested;
  /// <summary>
  /// Manual placement pins the dialog near the right edge of the work area. For a work area
  /// spanning 0..1920 this gives Left=1920-640-18=1262.
  /// </summary>
  internal EquipmentCommentDialog(Discipline discipline,int percentage,ModelItemCollection initialSelection){Title="Registrar avance";Width=640;Height=560;ShowActivated=true;Topmost=true;WindowStartupLocation=WindowStartupLocation.Manual;var area=SystemParameters.WorkArea;Left=area.Right-Width-18;Top=area.Top+110;
   // The colour table is indexed by percentage. Its byte channels are scaled to the 0..1 doubles
   // the Navisworks Color expects, so 255 becomes 1.0.
   document=Autodesk.Navisworks.Api.Application.ActiveDocument;var color=ProgressStore.LoadColors(discipline)[percentage];accentBrush=new SolidColorBrush(System.Windows.Media.Color.FromRgb(color.R,color.G,color.B));previewColor=new Autodesk.Navisworks.Api.Color(color.R/255.0,color.G/255.0,color.B/255.0);
   // Seeding goes through ids as well, so duplicates in the initial selection appear once.
   if(initialSelection!=null)foreach(var item in initialSelection){var id=ModelData.Id(item);if(ids.Add(id))accumulated.Add(item);}
   var grid=new Grid{Margin=new Thickness(24)};grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(190)});grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(105)});grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
   var title=new TextBlock{Text="Registrar "+percentage+" % · "+ModuleInfo.Title(discipline),FontSize=23,FontWeight=FontWeights.SemiBold,Foreground=accentBrush};grid.Children.Add(title);
   // FindResource throws when a key is missing. It works here because the base SCWindow
   // constructor has already merged the theme.
   var instruction=new TextBlock{Text="Seleccione elementos en el modelo. Cada selección se agregará a la lista sin eliminar las anteriores.",Foreground=(Brush)FindResource("SCBrush.TextSecondary"),Margin=new Thickness(0,8,0,14),TextWrapping=TextWrapping.Wrap};Grid.SetRow(instruction,1);grid.Children.Add(instruction);
   var headerGrid=new Grid{Margin=new Thickness(0,0,0,7)};headerGrid.ColumnDefinitions.Add(new ColumnDefinition());headerGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});var listLabel=new TextBlock{Text="ELEMENTOS AGREGADOS",FontWeight=FontWeights.SemiBold};countText.Foreground=accentBrush;countText.FontWeight=FontWeights.SemiBold;Grid.SetColumn(countText,1);headerGrid.Children.Add(listLabel);headerGrid.Children.Add(countText);Grid.SetRow(headerGrid,2);grid.Children.Add(headerGrid);
   selectedList.Background=(Brush)FindResource("SCBrush.Surface");selectedList.Foreground=(Brush)FindResource("SCBrush.Text");selectedList.BorderBrush=accentBrush;selectedList.BorderThickness=new Thickness(2);Grid.SetRow(selectedList,3);grid.Children.Add(selectedList);
   var controls=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,8,0,10)};var add=Button("Agregar selección actual",false);add.Width=155;add.Click+=(s,e)=>AddCurrentSelection();var remove=Button("Quitar seleccionado",false);remove.Width=135;remove.Margin=new Thickness(8,0,0,0);remove.Click+=RemoveClick;var clear=Button("Limpiar lista",false);clear.Margin=new Thickness(8,0,0,0);clear.Click+=ClearClick;controls.Children.Add(add);controls.Children.Add(remove);controls.Children.Add(clear);Grid.SetRow(controls,4);grid.Children.Add(controls);
   comment.AcceptsReturn=true;comment.TextWrapping=TextWrapping.Wrap;comment.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;comment.Padding=new Thickness(12);comment.FontFamily=new System.Windows.Media.FontFamily("Segoe UI");comment.FontSize=13;comment.Background=(Brush)FindResource("SCBrush.Surface");comment.Foreground=(Brush)FindResource("SCBrush.Text");comment.BorderBrush=(Brush)FindResource("SCBrush.Border");Grid.SetRow(comment,5);grid.Children.Add(comment);
   var buttonBar=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)};var cancel=Button("Cancelar",false);cancel.Click+=(s,e)=>Close();var save=Button("Guardar",true);save.Margin=new Thickness(10,0,0,0);save.Click+=SaveClick;buttonBar.Children.Add(cancel);buttonBar.Children.Add(save);Grid.SetRow(buttonBar,6);grid.Children.Add(buttonBar);Content=grid;
   // The timer only starts in WindowLoaded. It polls the selection as a second path alongside the
   // Changed event.
   selectionTimer.Interval=TimeSpan.FromMilliseconds(300);selectionTimer.Tick+=(s,e)=>AddCurrentSelection();Loaded+=WindowLoaded;Closed+=WindowClosed;}
  /// <summary>
  /// UpdateList runs even without a document, so the seeded items are listed and previewed.
  /// </summary>
  private void WindowLoaded(object sender,RoutedEventArgs e){if(document!=null){document.CurrentSelection.Changed+=DocumentSelectionChanged;AddCurrentSelection();}selectionTimer.Start();UpdateList();}
  /// <summary>
  /// Temporary colours are reset on close so the preview does not outlive the dialog.
  /// </summary>
  private void WindowClosed(object sender,EventArgs e){selectionTimer.Stop();if(document!=null){document.CurrentSelection.Changed-=DocumentSelectionChanged;if(previewed.Count>0)document.Models.ResetTemporaryMaterials(previewed);}}
  /// <summary>
  /// Deferring via BeginInvoke lets the selection change finish before this dialog rewrites the
  /// selection.
  /// </summary>
  private void DocumentSelectionChanged(object sender,EventArgs e){if(!synchronizingSelection)Dispatcher.BeginInvoke(new Action(AddCurrentSelection));}
  /// <summary>
  /// The selection is copied before iterating because the write-back below replaces it. Example:
  /// list {A,B}, user selects C, selection becomes {A,B,C}. Writing back only when something was
  /// added prevents an endless event and timer loop.
  /// </summary>
  private void AddCurrentSelection(){if(document==null||synchronizingSelection)return;var current=new ModelItemCollection();current.CopyFrom(document.CurrentSelection.SelectedItems);bool changed=false;foreach(ModelItem item in current){var id=ModelData.Id(item);if(ids.Add(id)){accumulated.Add(item);changed=true;}}if(changed){synchronizingSelection=true;try{document.CurrentSelection.CopyFrom(accumulated);}finally{synchronizingSelection=false;}UpdateList();}}
  /// <summary>
  /// The old preview is reset first, so removed items lose their colour. Any exception from
  /// previewing is caught and ignored, so list editing continues.
  /// </summary>
  private void ApplyPreview(){if(document==null)return;try{if(previewed.Count>0)document.Models.ResetTemporaryMaterials(previewed);previewed.Clear();previewed.CopyFrom(ProgressAssignment.ColorTargets(accumulated));if(previewed.Count>0)document.Models.OverrideTemporaryColor(previewed,previewColor);}catch(Exception){}}
  /// <summary>
  /// List rows follow accumulated order one-to-one, which RemoveClick relies on when it maps
  /// SelectedIndex to an item.
  /// </summary>
  private void UpdateList(){selectedList.Items.Clear();foreach(ModelItem item in accumulated){string tag=ModelData.First(item,"TAG","Tag");string name=ModelData.First(item,"NAME","Name");if(string.IsNullOrWhiteSpace(name))name=item.DisplayName??"Elemento";selectedList.Items.Add(new ListBoxItem{Content=(string.IsNullOrWhiteSpace(tag)?"":tag+" · ")+name,Foreground=accentBrush});}countText.Text=accumulated.Count+" elemento(s)";ApplyPreview();}
  /// <summary>
  /// The item at the list index is removed from both accumulated and ids. The collection is then
  /// rebuilt without it, and the model selection is rewritten.
  /// </summary>
  private void RemoveClick(object sender,RoutedEventArgs e){int index=selectedList.SelectedIndex;if(index<0||index>=accumulated.Count)return;var removed=accumulated[index];ids.Remove(ModelData.Id(removed));var replacement=new ModelItemCollection();for(int i=0;i<accumulated.Count;i++)if(i!=index)replacement.Add(accumulated[i]);accumulated.Clear();accumulated.CopyFrom(replacement);synchronizingSelection=true;try{document.CurrentSelection.CopyFrom(accumulated);}finally{synchronizingSelection=false;}UpdateList();}
  private void ClearClick(object sender,RoutedEventArgs e){accumulated.Clear();ids.Clear();synchronizingSelection=true;try{if(document!=null)document.CurrentSelection.Clear();}finally{synchronizingSelection=false;}UpdateList();}
  /// <summary>
  /// Temporary colours are cleared before the handler receives the items. If no handler exists or
  /// it returns false, the preview is reapplied and the dialog stays open.
  /// </summary>
  private void SaveClick(object sender,RoutedEventArgs e){if(accumulated.Count==0){MessageBox.Show("Agregue al menos un elemento desde el modelo.","PrisaVia-X BIM");return;}if(document!=null&&previewed.Count>0){document.Models.ResetTemporaryMaterials(previewed);previewed.Clear();}bool saved=SaveRequested!=null&&SaveRequested(accumulated,comment.Text.Trim());if(saved)Close();else ApplyPreview();}
  /// <summary>
  /// Primary buttons take the accent colour for background and border. Every button starts 110
  /// wide, and callers widen them as needed.
  /// </summary>
  private Button Button(string text,bool primary){return new Button{Content=text,Width=110,Height=36,Background=primary?accentBrush:(Brush)FindResource("SCBrush.SurfaceRaised"),Foreground=(Brush)FindResource("SCBrush.Text"),BorderBrush=primary?accentBrush:(Brush)FindResource("SCBrush.Border")};}
 }
}
