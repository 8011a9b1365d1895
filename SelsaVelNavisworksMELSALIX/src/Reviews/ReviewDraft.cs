/*
 * Plain data holder for one review's text, responsibility and capture fields, with preset review
 * type, priority, stage 30 and an optional due date; it has no behavior.
 */
using System; using System.Collections.Generic; using System.IO; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using Microsoft.Win32; using System.Linq; using Autodesk.Navisworks.Api; using Autodesk.Navisworks.Api.DocumentParts;
namespace SelsaVel.Navisworks.MELSALIX.Reviews {
sealed class ReviewDraft { public string Title="",Description="",Discipline="",ReviewType="Diseño",Priority="Media",Responsible="",RequiredAction="",Notes="",CapturePath="";public int Stage=30;public DateTime? DueDate;}
}
