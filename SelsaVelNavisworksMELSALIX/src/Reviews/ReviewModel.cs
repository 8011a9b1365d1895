/*
 * Plain data types for a review: project header information with its participants, and individual
 * review records that carry linked model elements and a change history. None of them has behavior.
 * The lists and the property dictionary are readonly fields, so their contents can change but the
 * instances themselves are never replaced.
 */
using System; using System.Collections.Generic; using System.IO; using System.IO.Compression; using System.Linq; using System.Text; using System.Windows; using System.Windows.Controls; using Autodesk.Navisworks.Api; using Autodesk.Navisworks.Api.DocumentParts; using System.Windows.Data; using System.Drawing; using System.Drawing.Imaging; using Microsoft.Win32; using Button=System.Windows.Controls.Button;
namespace SelsaVel.Navisworks.MELSALIX.Reviews {
sealed class ReviewProjectInfo {
 public string Id="",ProjectName="",ProjectCode="",Client="",ClientLogoPath="",ReviewName="",ReviewType="Diseño",Reviewer="",Company="CybeTor · Ingeniería Digital Industrial",CompanyLogoPath="";
 /// <summary>
 /// Created keeps date and time while ReviewDate keeps only the day; both are taken when the object
 /// is constructed.
 /// </summary>
 public int Stage=30; public DateTime Created=DateTime.Now,ReviewDate=DateTime.Today; public readonly List<ReviewParticipant> Participants=new List<ReviewParticipant>();}
/// <summary>
/// Property keys compare without regard to case, so keys that differ only in letter case share one
/// entry.
/// </summary>
sealed class ReviewElement {public string Id="",Guid="",Tag="",Name="",Type="",Description="",SourceFile="",ModelPath="";public readonly Dictionary<string,string> Properties=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);}
sealed class ReviewHistoryEntry {public DateTime Date;public string User="",PreviousState="",NewState="",Comment="",Responsible="",Changes="",EvidencePath="";}
/// <summary>
/// DueDate and ClosedDate stay null until set; Created has no initializer and starts at
/// DateTime.MinValue.
/// </summary>
sealed class ReviewRecord {public string ProjectReviewId="",ProjectName="",ProjectReviewName="",ProjectReviewer="",Id="",Number="",Title="",Description="",Discipline="",ReviewType="";public int Stage=30;public string Priority="Media",State="Abierta",CreatedBy="",Responsible="",RequiredAction="",Response="",Verification="",Notes="",CapturePath="",SavedViewpointName="",SavedViewpointFolder="";public DateTime Created;public DateTime? DueDate,ClosedDate;public readonly List<ReviewElement> Elements=new List<ReviewElement>();public readonly List<ReviewHistoryEntry> History=new List<ReviewHistoryEntry>();}
sealed class ReviewParticipant {public string Name{get;set;} = "";public string Company{get;set;} = "";public string Discipline{get;set;} = "";public string Role{get;set;} = "Revisor";public string Email{get;set;} = "";}
}
