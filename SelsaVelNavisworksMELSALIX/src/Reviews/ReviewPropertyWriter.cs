/*
 * Writes a summary of the reviews that reference the selected item or any of its ancestors into a
 * user-defined property tab through the COM API. Matching reviews are loaded and sorted newest
 * first, the old tab is removed, and a property vector is built from the counts and the latest
 * review. That vector is then set on the item's property node.
 */
using System; using System.Linq; using System.Collections.Generic; using Autodesk.Navisworks.Api; using Autodesk.Navisworks.Api.Interop.ComApi; using Autodesk.Navisworks.Api.ComApi;
namespace SelsaVel.Navisworks.MELSALIX.Reviews
{
 /// <summary>Escribe un resumen de revisiones en las propiedades del objeto revisado.</summary>
 static class ReviewPropertyWriter
 {
  /// <summary>
  /// Returns false without touching the properties when no review matches, so an existing tab is
  /// left in place.
  /// </summary>
  internal static bool WriteForSelection(ModelItem selected)
  {
   // Ancestor ids are included so that a review attached to a parent assembly also appears on its
   // children.
   var all=ReviewStore.Load();var ids=new HashSet<string>(selected.AncestorsAndSelf.Select(ModelData.Id),StringComparer.OrdinalIgnoreCase);
   // Sorting by Created descending makes list[0] the newest review.
   var list=all.Where(r=>r.Elements.Any(e=>ids.Contains(e.Id))).OrderByDescending(r=>r.Created).ToList();if(list.Count==0)return false;
   var state=ComApiBridge.State;var node=(InwGUIPropertyNode2)state.GetGUIPropertyNode(ComApiBridge.ToInwOaPath(selected),true);
   // An existing tab with this class name is removed, and the rewrite adds it as a new tab.
   // Only user-defined tabs advance the index, from 1, as the RemoveUserDefined index counts them.
   int index=0;foreach(InwGUIAttribute attribute in node.GUIAttributes()){var a=attribute as InwGUIAttribute2;if(a!=null&&a.UserDefined){index++;if(string.Equals(a.ClassUserName,"INteghra-X Reviews",StringComparison.OrdinalIgnoreCase)){node.RemoveUserDefined(index);break;}}}
   var r=list[0];var vec=(InwOaPropertyVec)state.ObjectFactory(nwEObjectType.eObjectType_nwOaPropertyVec,null,null);
   // Open counts every review whose state is neither "Cerrada" nor "Cancelada".
   Add(state,vec,"Cantidad de revisiones","Count",list.Count);Add(state,vec,"Revisiones abiertas","Open",list.Count(x=>x.State!="Cerrada"&&x.State!="Cancelada"));
   Add(state,vec,"Última revisión","Number",r.Number);Add(state,vec,"Título","Title",r.Title);Add(state,vec,"Estado","State",r.State);
   // Stage is written as text, e.g. 50 becomes "50 %".
   Add(state,vec,"Prioridad","Priority",r.Priority);Add(state,vec,"Etapa de revisión","Stage",r.Stage+" %");Add(state,vec,"Responsable","Responsible",r.Responsible);
   // Due is empty when the review has no due date.
   Add(state,vec,"Fecha de creación","Created",r.Created.ToString("yyyy-MM-dd HH:mm"));Add(state,vec,"Fecha compromiso","Due",r.DueDate.HasValue?r.DueDate.Value.ToString("yyyy-MM-dd"):"");
   // Uses the comment of the history entry with the latest Date, or the description when there is
   // no history.
   Add(state,vec,"Último comentario","Comment",r.History.Count==0?r.Description:r.History.OrderByDescending(h=>h.Date).First().Comment);
   Add(state,vec,"Saved Viewpoint","View",r.SavedViewpointName);
   node.SetUserDefined(0,"INteghra-X Reviews","SelsaVel.MELSALIX.Reviews",vec);return true;
  }
  /// <summary>
  /// name is the internal property name and display is the label shown. A null value is stored as
  /// an empty string.
  /// </summary>
  static void Add(InwOpState10 s,InwOaPropertyVec v,string display,string name,object value){var p=(InwOaProperty)s.ObjectFactory(nwEObjectType.eObjectType_nwOaProperty,null,null);p.name=name;p.UserName=display;p.value=value??"";v.Properties().Add(p);}
 }
}
