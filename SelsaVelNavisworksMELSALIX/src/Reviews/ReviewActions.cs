/*
 * Connects stored review records to the open Navisworks document. GoTo restores a review's saved
 * viewpoint, then selects and zooms to the model items that match it. Update and Close reload the
 * whole store, change the matching record and write the full list back. Export loads every review
 * and passes the list to the HTML report generator.
 */
using System; using System.Linq; using System.Collections.Generic; using System.Windows.Forms; using Autodesk.Navisworks.Api;
namespace SelsaVel.Navisworks.MELSALIX.Reviews
{
 static class ReviewActions
 {
  /// <summary>
  /// Returns true only when at least one model item matched. A missing saved viewpoint is only
  /// reported in the message and does not make the call fail.
  /// </summary>
  internal static bool GoTo(ReviewRecord review)
  {
   var doc=Autodesk.Navisworks.Api.Application.ActiveDocument;if(doc==null||doc.Models.Count==0){MessageBox.Show("No hay un modelo abierto.","INteghra-X Reviews");return false;}
   var vp=SavedViewpointService.Find(doc,review.SavedViewpointName);if(vp!=null)doc.SavedViewpoints.CurrentSavedViewpoint=vp;
   var ids=new HashSet<string>(review.Elements.Select(x=>x.Id),StringComparer.OrdinalIgnoreCase);
   // Both Tag and Name of each element count as tags, and blank values are dropped. An item
   // matches by id, or when its first TAG/Tag/NAME/Name property equals any of these, ignoring
   // case.
   var tags=new HashSet<string>(review.Elements.SelectMany(x=>new[]{x.Tag,x.Name}).Where(x=>!string.IsNullOrWhiteSpace(x)),StringComparer.OrdinalIgnoreCase);
   var col=new ModelItemCollection();
   // Walks every item under every root, so the time grows with model size.
   foreach(var root in doc.Models.RootItems)foreach(var item in root.DescendantsAndSelf)if(ids.Contains(ModelData.Id(item))||tags.Contains(ModelData.First(item,"TAG","Tag","NAME","Name")))col.Add(item);
   // The zoom is applied to a copy of the current viewpoint and copied back after the saved view
   // was set, so it replaces that view's framing. When nothing matched, the selection and camera
   // are left as they are.
   if(col.Count>0){doc.CurrentSelection.CopyFrom(col);var v=doc.CurrentViewpoint.CreateCopy();v.ZoomBox(col.BoundingBox(true));doc.CurrentViewpoint.CopyFrom(v);}
   MessageBox.Show((vp==null?"No se encontró la vista guardada. ":"")+col.Count+" elemento(s) localizado(s).",review.Number);return col.Count>0;
  }
  internal static void Update(ReviewRecord review,string state,string priority,int stage,string responsible,string comment,bool capture)
  {
   // Only the Id of the passed record is used. The fresh copy from the store is edited and saved,
   // so unsaved changes on the passed object are ignored.
   var all=ReviewStore.Load();var item=all.FirstOrDefault(x=>x.Id==review.Id);if(item==null)throw new InvalidOperationException("La revisión ya no existe en la base.");
   string previous=item.State;string capturePath="";
   // The capture is taken before any field changes. Its tag is the first element's Tag, or empty
   // when there are no elements.
   if(capture){var doc=Autodesk.Navisworks.Api.Application.ActiveDocument;if(doc==null)throw new InvalidOperationException("No hay un modelo abierto para generar la captura.");string tag=item.Elements.Count==0?"":item.Elements[0].Tag;capturePath=ReviewCaptureService.Capture(doc,item.Number,item.Title,tag);item.CapturePath=capturePath;}
   // A blank comment keeps the previous Response. ClosedDate is set only for "Cerrada" and is
   // never cleared when a review is reopened.
   item.State=state;item.Priority=priority;item.Stage=stage;item.Responsible=responsible;if(!string.IsNullOrWhiteSpace(comment))item.Response=comment;if(state=="Cerrada")item.ClosedDate=DateTime.Now;
   item.SavedViewpointFolder=SavedViewpointService.FolderFor(state);
   // An entry is added on every call, even when the state did not change.
   item.History.Add(new ReviewHistoryEntry{Date=DateTime.Now,User=Environment.UserName,PreviousState=previous,NewState=state,Responsible=responsible,Changes="Actualización de revisión",EvidencePath=capturePath,Comment=comment});
   ReviewStore.Save(all);
  }
  /// <summary>
  /// Priority, stage and responsible come from the passed record, so stale values in it overwrite
  /// the stored ones.
  /// </summary>
  internal static void Close(ReviewRecord review){Update(review,"Cerrada",review.Priority,review.Stage,review.Responsible,"Revisión cerrada y registrada.",false);}
  internal static void Export()
  {
   // The suggested name carries a timestamp to the minute, so exports within the same minute
   // propose the same file name.
   var all=ReviewStore.Load();if(all.Count==0){MessageBox.Show("No existen revisiones para exportar.","INteghra-X Reviews");return;}using(var dialog=new SaveFileDialog{Title="Guardar reporte de revisiones",Filter="Dashboard HTML (*.html)|*.html",FileName="SC_Revisiones_"+DateTime.Now.ToString("yyyyMMdd_HHmm")+".html"})
   if(dialog.ShowDialog()==DialogResult.OK){ReviewReportGenerator.Create(dialog.FileName,all);MessageBox.Show("Reporte generado:\n"+dialog.FileName,"INteghra-X Reviews");}
  }
 }
}
