/*
 * Builds one self-contained HTML report for a list of review records and writes it to disk. Create
 * loads the project details from ReviewStore and derives the summary counts. It then appends the
 * header, summary, counter cards, bar panels, record table and one detail article per record into
 * a single StringBuilder. Image turns logos and captures into base64 data URIs, so the saved file
 * needs no images beside it. Text from records and project goes through E for HTML encoding, and
 * Blank supplies a fallback for missing values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
namespace SelsaVel.Navisworks.MELSALIX.Reviews {
 internal static class ReviewReportGenerator{
  internal static void Create(string file,List<ReviewRecord> records){
   ReviewProjectInfo p=ReviewStore.LoadProject();
   // The counts overlap and need not add up to the total. Open excludes both "Cerrada" and
   // "Cancelada", while closed counts only "Cerrada". Overdue needs a due date before today and a
   // state other than "Cerrada", so a cancelled record can still be overdue. Example: with 5
   // records, 2 "Cerrada" and 1 "Cancelada", open is 2 and closed is 2.
   int open=records.Count(r=>r.State!="Cerrada"&&r.State!="Cancelada"),closed=records.Count(r=>r.State=="Cerrada"),critical=records.Count(r=>r.Priority=="Crítica"),overdue=records.Count(r=>r.DueDate.HasValue&&r.DueDate.Value.Date<DateTime.Today&&r.State!="Cerrada");
   StringBuilder h=new StringBuilder();
   // The narrow-screen media rule stacks the header, panels and detail articles into one column.
   // The print rule keeps each detail article from splitting across pages.
   h.Append("<!doctype html><html lang='es'><head><meta charset='utf-8'><title>Reporte de revisiones</title><style>*{box-sizing:border-box}body{margin:0;background:#edf3f7;color:#173246;font-family:'Segoe UI',Arial,sans-serif}header{background:linear-gradient(120deg,#061b28,#0a5871);color:#fff;padding:26px 5% 22px}.head{max-width:1400px;margin:auto;display:grid;grid-template-columns:1fr 1.45fr 1fr;align-items:center;gap:20px}.party{display:flex;gap:12px;align-items:center}.party.right{justify-content:flex-end;text-align:right}.logo{width:62px;height:62px;border-radius:8px;background:#fff;display:flex;align-items:center;justify-content:center;color:#54717b;font-weight:bold;font-size:11px;overflow:hidden;border:1px solid #b8d1d6}.logo img{max-width:100%;max-height:100%;object-fit:contain}.party small,.eyebrow{display:block;color:#8be1c5;font-size:10px;letter-spacing:1.2px;font-weight:bold}.party b{font-size:15px}.title{text-align:center}.title h1{font-size:27px;margin:5px 0}.title p{color:#c7e3eb;font-size:13px;margin:0}.meta{max-width:1400px;margin:20px auto 0;border-top:1px solid #ffffff33;padding-top:12px;display:flex;gap:20px;flex-wrap:wrap;color:#d0e4ea;font-size:12px}main{max-width:1400px;margin:auto;padding:22px}.cards{display:grid;grid-template-columns:repeat(5,1fr);gap:12px}.card,.panel{background:#fff;border-radius:11px;padding:18px;box-shadow:0 3px 15px #1232}.card strong{display:block;font-size:29px;color:#0c6b9e;margin-top:6px}.grid{display:grid;grid-template-columns:1fr 1fr;gap:16px;margin-top:16px}.panel h2{margin:0 0 14px;font-size:20px;color:#123e5d}.bar{height:22px;background:#dce9ef;border-radius:12px;overflow:hidden;margin:7px 0 15px}.bar i{display:block;height:100%;background:linear-gradient(90deg,#1284b9,#1b9d94)}.summary{border-left:4px solid #f39b22}.summary p{margin:5px 0;color:#4c6672}table{width:100%;border-collapse:collapse;font-size:12px}th{background:#123e5d;color:#fff;text-align:left;padding:10px}td{padding:10px;border-bottom:1px solid #dce5eb;vertical-align:top}.badge{padding:4px 9px;border-radius:12px;background:#0e75aa;color:#fff;white-space:nowrap}.review{display:grid;grid-template-columns:250px 1fr;gap:18px;margin-top:16px}.review img,.placeholder{width:100%;height:165px;object-fit:cover;background:#dce5ea}.placeholder{display:flex;align-items:center;justify-content:center;color:#69818c;font-size:12px}.detail-meta{display:flex;gap:18px;flex-wrap:wrap;margin:10px 0;padding:10px;background:#f1f7f8;border-radius:7px;font-size:12px}.footer{max-width:1400px;margin:24px auto 0;padding:18px 5%;font-size:11px;color:#58717c;border-top:1px solid #ccdce2}@media(max-width:800px){.head,.grid,.review{grid-template-columns:1fr}.cards{grid-template-columns:repeat(2,1fr)}.party.right{justify-content:flex-start;text-align:left}.title{text-align:left}}@media print{body{background:#fff}.panel,.card{box-shadow:none;border:1px solid #ccd8df}main{padding:12px}header{padding:18px 3%}.review{page-break-inside:avoid}}</style></head><body>");
   // The project name, code and coordinator fall back to placeholder text when blank. The
   // timestamp is local time at generation.
   h.Append("<header><div class='head'><div class='party'>"+Logo(p.ClientLogoPath,"CLIENTE")+"<div><small>CLIENTE</small><b>"+E(Blank(p.Client,"No especificado"))+"</b></div></div><div class='title'><div class='eyebrow'>PRISAVIA-X REVIEWS</div><h1>Reporte de coordinación BIM</h1><p>"+E(Blank(p.ReviewName,"Sesión de revisión"))+"</p></div><div class='party right'><div><small>INGENIERÍA / DESARROLLADOR</small><b>"+E(Blank(p.Company,"PrisaVia-X"))+"</b></div>"+Logo(p.CompanyLogoPath,"PRISAVIA-X")+"</div></div><div class='meta'><span><b>Proyecto:</b> "+E(Blank(p.ProjectName,"Sin proyecto"))+"</span><span><b>Código:</b> "+E(Blank(p.ProjectCode,"—"))+"</span><span><b>Etapa:</b> "+p.Stage+" %</span><span><b>Coordinador:</b> "+E(Blank(p.Reviewer,"—"))+"</span><span><b>Generado:</b> "+DateTime.Now.ToString("dd/MM/yyyy HH:mm")+"</span></div></header><main>");
   h.Append("<section class='panel summary'><h2>Resumen ejecutivo</h2><p>Esta revisión registra <b>"+records.Count+" hallazgo(s)</b>: "+open+" abierto(s), "+closed+" cerrado(s) y "+critical+" crítico(s). El reporte conserva evidencia, responsable, fecha compromiso y trazabilidad de cada hallazgo.</p></section><section class='cards' style='margin-top:16px'>");
   Card(h,"Total",records.Count);Card(h,"Abiertas",open);Card(h,"Cerradas",closed);Card(h,"Críticas",critical);Card(h,"Vencidas",overdue);h.Append("</section><section class='grid'><div class='panel'><h2>Por estado</h2>");
   // States are grouped with exact string matching and listed most frequent first. Each bar's
   // width is its share of all records, not of the group.
   foreach(var g in records.GroupBy(r=>r.State).OrderByDescending(g=>g.Count()))Bar(h,g.Key,g.Count(),records.Count);
   // Records with a blank or whitespace-only discipline are pooled under one "Sin disciplina"
   // group.
   h.Append("</div><div class='panel'><h2>Por disciplina</h2>");foreach(var g in records.GroupBy(r=>string.IsNullOrWhiteSpace(r.Discipline)?"Sin disciplina":r.Discipline).OrderByDescending(g=>g.Count()))Bar(h,g.Key,g.Count(),records.Count);
   h.Append("</div></section><section class='panel' style='margin-top:16px'><h2>Registro de hallazgos</h2><table><thead><tr><th>Número</th><th>Título / TAG</th><th>Disciplina</th><th>Prioridad</th><th>Estado</th><th>Responsable</th><th>Compromiso</th></tr></thead><tbody>");
   // Rows run from the newest Created value to the oldest. The detail articles below use the same
   // order, so the table and the details line up.
   foreach(var r in records.OrderByDescending(x=>x.Created))h.Append("<tr><td>"+E(r.Number)+"</td><td><b>"+E(r.Title)+"</b><br><small>"+E(Elements(r))+"</small></td><td>"+E(r.Discipline)+"</td><td>"+E(r.Priority)+"</td><td><span class='badge'>"+E(r.State)+"</span></td><td>"+E(r.Responsible)+"</td><td>"+(r.DueDate.HasValue?r.DueDate.Value.ToString("dd/MM/yyyy"):"Sin fecha")+"</td></tr>");
   h.Append("</tbody></table></section>");foreach(var r in records.OrderByDescending(x=>x.Created))Detail(h,r);
   h.Append("</main><div class='footer'>Generado por PrisaVia-X Reviews · Control de coordinación BIM · "+E(Blank(p.ProjectName,"Proyecto"))+"</div></body></html>");
   // The encoding writes a UTF-8 byte order mark. WriteAllText replaces any existing file at this
   // path.
   File.WriteAllText(file,h.ToString(),new UTF8Encoding(true));
  }
  /// <summary>
  /// Renders one record as an article. The capture image is shown if usable, otherwise a
  /// placeholder. Only Responsible gets fallback text; a null description, action, response or view
  /// name renders as empty.
  /// </summary>
  static void Detail(StringBuilder h,ReviewRecord r){
   string img=Image(r.CapturePath);
   h.Append("<article class='panel review'><div>"+(string.IsNullOrEmpty(img)?"<div class='placeholder'>Sin captura vinculada</div>":"<img src='"+img+"' alt='Evidencia del hallazgo'>")+"</div><div><h2>"+E(r.Number+" · "+r.Title)+"</h2><div class='detail-meta'><span><b>Prioridad:</b> "+E(r.Priority)+"</span><span><b>Estado:</b> "+E(r.State)+"</span><span><b>Responsable:</b> "+E(Blank(r.Responsible,"Sin asignar"))+"</span><span><b>Compromiso:</b> "+(r.DueDate.HasValue?r.DueDate.Value.ToString("dd/MM/yyyy"):"Sin fecha")+"</span></div><p>"+E(r.Description)+"</p><p><b>Acción requerida:</b> "+E(r.RequiredAction)+"</p><p><b>Respuesta:</b> "+E(r.Response)+"</p><p><b>Elemento(s):</b> "+E(Elements(r))+"</p><p><b>Vista Navisworks:</b> "+E(r.SavedViewpointName)+"</p></div></article>");
  }
  /// <summary>
  /// The fallback label fills the logo box whenever Image yields nothing.
  /// </summary>
  static string Logo(string path,string fallback){string img=Image(path);return string.IsNullOrEmpty(img)?"<div class='logo'>"+E(fallback)+"</div>":"<div class='logo'><img src='"+img+"' alt='Logotipo'></div>";}
  /// <summary>
  /// Returns an empty string for a blank path, a missing file, any extension other than png, jpg,
  /// jpeg or bmp, or any exception while reading. The extension is lower-cased, so ".PNG" is
  /// accepted. Success embeds the whole file in the data URI.
  /// </summary>
  static string Image(string path){try{if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return"";string e=Path.GetExtension(path).ToLowerInvariant();string mime=e==".png"?"image/png":e==".jpg"||e==".jpeg"?"image/jpeg":e==".bmp"?"image/bmp":"";if(string.IsNullOrEmpty(mime))return"";return"data:"+mime+";base64,"+Convert.ToBase64String(File.ReadAllBytes(path));}catch{return"";}}
  /// <summary>
  /// Each element contributes its Tag, or its Name when the Tag is blank. Elements with both blank
  /// are dropped. Example: Tag "P-101" and a second element with a blank Tag and Name "Viga" give
  /// "P-101, Viga". No usable entries produce the fallback text.
  /// </summary>
  static string Elements(ReviewRecord r){string value=string.Join(", ",r.Elements.Select(x=>string.IsNullOrWhiteSpace(x.Tag)?x.Name:x.Tag).Where(x=>!string.IsNullOrWhiteSpace(x)));return Blank(value,"Sin elemento relacionado");}
  /// <summary>
  /// Whitespace-only values count as missing, just like null and empty.
  /// </summary>
  static string Blank(string value,string fallback){return string.IsNullOrWhiteSpace(value)?fallback:value;}
  static void Card(StringBuilder h,string name,int value){h.Append("<div class='card'><span>"+E(name)+"</span><strong>"+value+"</strong></div>");}
  /// <summary>
  /// A total of zero yields a 0% width instead of dividing by zero. Math.Round uses banker's
  /// rounding by default: 1 of 3 gives 33.33, shown as 33%, while 1 of 8 gives 12.5, which rounds
  /// to 12%.
  /// </summary>
  static void Bar(StringBuilder h,string name,int value,int total){int p=total==0?0:(int)Math.Round(value*100.0/total);h.Append("<b>"+E(name)+"</b> "+value+"<div class='bar'><i style='width:"+p+"%'></i></div>");}
  /// <summary>
  /// Null becomes an empty string before encoding, so callers can pass nullable fields directly.
  /// </summary>
  static string E(string value){return WebUtility.HtmlEncode(value ?? "");}
 }
}
