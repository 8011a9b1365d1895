/*
 * Keeps the Navisworks properties of selected items in step with stored progress and review data.
 * On load and on each change of active document it moves its selection handler to the current
 * document, and every selection change runs Restore. Restore copies the selection, then for each
 * item and each discipline loads that discipline's progress records and writes the first record
 * matching the item's id or the nearest ancestor's. After the disciplines, it writes the item's
 * review properties.
 */
using System; using System.Collections.Generic; using System.Linq; using Autodesk.Navisworks.Api; using Autodesk.Navisworks.Api.DocumentParts; using Autodesk.Navisworks.Api.Plugins;
using System.Windows; using System.Collections; using System.Collections.ObjectModel; using System.IO;
using System.Globalization; using System.Windows.Media; using ComboBox = System.Windows.Controls.ComboBox; using TextBox = System.Windows.Controls.TextBox; using Button = System.Windows.Controls.Button; using Control = System.Windows.Controls.Control; using MessageBox = System.Windows.MessageBox;
namespace SelsaVel.Navisworks.MELSALIX {
[Autodesk.Navisworks.Api.Plugins.Plugin("SelsaVel.MELSALIX.SelectionWatcher","SAL",DisplayName="PrisaVia-X BIM · Selección")]
public sealed class SelectionWatcher : EventWatcherPlugin { Document document; bool updating;
 public override void OnLoaded(){ Autodesk.Navisworks.Api.Application.ActiveDocumentChanged += Changed; Attach(); }
 public override void OnUnloading(){ Autodesk.Navisworks.Api.Application.ActiveDocumentChanged -= Changed; if(document!=null)document.CurrentSelection.Changed-=SelectionChanged; }
 void Changed(object sender,EventArgs e){ Attach(); }
 /// <summary>
 /// Unsubscribing from the previous document first keeps a single handler attached, and Restore
 /// runs at once so an existing selection is written without waiting for a change.
 /// </summary>
 void Attach(){ if(document!=null)document.CurrentSelection.Changed-=SelectionChanged; document=Autodesk.Navisworks.Api.Application.ActiveDocument; if(document!=null){document.CurrentSelection.Changed+=SelectionChanged;Restore();}}
 void SelectionChanged(object sender,EventArgs e){Restore();}
 /// <summary>
 /// The updating flag blocks re-entry while properties are written. An empty selection is a no-op.
 /// The loop runs over a copy, not the live selection; an item that fails is skipped and the rest are
 /// still written.
 /// </summary>
 void Restore(){ if(updating||document==null||document.CurrentSelection.SelectedItems.Count==0)return; try{updating=true; var selection=new ModelItemCollection(); selection.CopyFrom(document.CurrentSelection.SelectedItems);
 foreach(ModelItem item in selection){ try{ foreach(Discipline disc in Enum.GetValues(typeof(Discipline))){ var records=ProgressStore.Load(disc,false);
 // The walk goes from the item itself up through its ancestors, so a record on a parent applies to
 // its children; break stops at the first match, writing at most one record per discipline.
 foreach(ModelItem candidate in item.AncestorsAndSelf){var id=ModelData.Id(candidate); ProgressRecord record; if(records.TryGetValue(id,out record)){PropertiesWriter.Write(item,disc,record);break;}}}
 // Review properties are written for every item, whether or not any progress record matched.
 Reviews.ReviewPropertyWriter.WriteForSelection(item);}catch{}}} finally{updating=false;}}}}
