/*
 * Reads one project's elements, custom column names, hidden column labels and custom values from a
 * per-document SQLite database, and merges the custom values into each element row. It then asks
 * for a target file and passes everything to Create. Create writes a self-contained HTML dashboard
 * with summary cards, discipline bars and a searchable table driven by an embedded script.
 * DatabasePath picks the database file for the document, and ProjectId computes the key that
 * scopes every query on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Windows;
using Autodesk.Navisworks.Api;
using Microsoft.Win32;

namespace SelsaVel.Navisworks.MELSALIX.DataManager
{
    internal static class DataManagerReport
    {
        /// <summary>
        /// Stops with a message and writes nothing when there is no document, no database file or
        /// no element rows. It also stops silently when the save dialog is cancelled.
        /// </summary>
        internal static void Export(Document document)
        {
            if (document == null) { MessageBox.Show("Abra un proyecto de Navisworks.", "SC Reporter"); return; }
            string dbPath=DatabasePath(document); string projectId=ProjectId(document);
            if(!File.Exists(dbPath)){MessageBox.Show("Este proyecto todavía no tiene una base de datos de PrisaVia-X Data Manager.","SC Reporter");return;}
            List<Dictionary<string,string>> rows; List<string> custom; HashSet<string> hidden;
            using(SQLiteDatabase db=new SQLiteDatabase(dbPath)){db.Initialize();
                // Create reads Name, Discipline, Tag and SourceFile straight from each row
                // dictionary, so those fields must stay in this SELECT. The ORDER BY sets the
                // order of the table rows in the report.
                rows=db.Query("SELECT ElementId,Discipline,Tag,Name,Description,Type,Area,SystemName,Material,SourceFile,ModelPath FROM Elements WHERE ProjectId="+SQLiteDatabase.Q(projectId)+" ORDER BY Discipline,Name;");
                custom=db.Query("SELECT ColumnName FROM CustomColumns WHERE ProjectId="+SQLiteDatabase.Q(projectId)+" ORDER BY DisplayOrder,ColumnName;").Select(x=>x["ColumnName"]).ToList();
                // Holds display labels such as "Área", not field names. Create matches them
                // case-insensitively against the keys of BaseColumns, and custom columns are never
                // filtered by this set.
                hidden=new HashSet<string>(db.Query("SELECT ColumnName FROM HiddenColumns WHERE ProjectId="+SQLiteDatabase.Q(projectId)+";").Select(x=>x["ColumnName"]),StringComparer.OrdinalIgnoreCase);
                Dictionary<string,Dictionary<string,string>> values=new Dictionary<string,Dictionary<string,string>>(StringComparer.OrdinalIgnoreCase);
                // Builds a lookup from ElementId to column name to value, case-insensitive at both
                // levels. If the same element and column appear twice, the value read last wins.
                foreach(Dictionary<string,string> row in db.Query("SELECT ElementId,ColumnName,PropertyValue FROM CustomValues WHERE ProjectId="+SQLiteDatabase.Q(projectId)+";"))
                {
                    Dictionary<string,string> v; if(!values.TryGetValue(row["ElementId"],out v)){v=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);values[row["ElementId"]]=v;}
                    v[row["ColumnName"]]=row["PropertyValue"];
                }
                // Every row gets a key for every custom column, with an empty string where the
                // element has no value. Create can then index the row by any column without a
                // missing key.
                foreach(Dictionary<string,string> r in rows){Dictionary<string,string> v;if(values.TryGetValue(r["ElementId"],out v))foreach(string c in custom)r[c]=v.ContainsKey(c)?v[c]:"";else foreach(string c in custom)r[c]="";}
            }
            // Besides sparing an empty report, this check keeps Create from dividing by a zero row
            // count.
            if(rows.Count==0){MessageBox.Show("No existen elementos para generar el reporte.","SC Reporter");return;}
            // The suggested file name carries the local time in the pattern yyyyMMdd_HHmm.
            SaveFileDialog dlg=new SaveFileDialog{Title="Guardar reporte profesional",Filter="Dashboard HTML (*.html)|*.html",FileName="SC_DataManager_"+DateTime.Now.ToString("yyyyMMdd_HHmm")+".html"};
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as a cancel.
            if(dlg.ShowDialog()!=true)return;Create(dlg.FileName,document.Title,rows,custom,hidden);MessageBox.Show("Reporte profesional generado correctamente:\n"+dlg.FileName,"SC Reporter");
        }
        /// <summary>
        /// The base columns by their Spanish labels, which HiddenColumns holds, with the Elements
        /// field behind each. The Data Manager window shows the same columns.
        /// </summary>
        internal static readonly KeyValuePair<string,string>[] BaseColumns={new KeyValuePair<string,string>("Disciplina","Discipline"),new KeyValuePair<string,string>("TAG","Tag"),new KeyValuePair<string,string>("NAME","Name"),new KeyValuePair<string,string>("Descripción","Description"),new KeyValuePair<string,string>("Tipo","Type"),new KeyValuePair<string,string>("Área","Area"),new KeyValuePair<string,string>("Sistema","SystemName"),new KeyValuePair<string,string>("Material","Material"),new KeyValuePair<string,string>("Archivo origen","SourceFile")};
        /// <summary>
        /// Each column pair is a header label mapped to a row key. The visible base columns come
        /// first in BaseColumns order, then the custom columns in DisplayOrder, each using its name
        /// as both label and key. Rows must be non-empty and every row must carry Name, Discipline,
        /// Tag and SourceFile keys.
        /// </summary>
        internal static void Create(string file,string title,List<Dictionary<string,string>> rows,List<string> custom,HashSet<string> hidden)
        {
            List<KeyValuePair<string,string>> cols=BaseColumns.Where(x=>!hidden.Contains(x.Key)).ToList();foreach(string c in custom)cols.Add(new KeyValuePair<string,string>(c,c));
            // A row counts as complete only when both Name and Discipline are non-blank. For
            // example, 8 complete rows out of 10 show as 80 % on the card.
            int complete=rows.Count(r=>!string.IsNullOrWhiteSpace(r["Name"])&&!string.IsNullOrWhiteSpace(r["Discipline"]));
            int withTag=rows.Count(r=>!string.IsNullOrWhiteSpace(r["Tag"]));
            // Counts source files once each, ignoring case and skipping blanks.
            int source=rows.Select(r=>r["SourceFile"]).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            StringBuilder html=new StringBuilder();
            html.Append("<!doctype html><html lang='es'><head><meta charset='utf-8'><title>PrisaVia-X Data Manager</title><style>");
            html.Append("*{box-sizing:border-box}body{margin:0;background:#eef3f6;color:#173246;font-family:Segoe UI,Arial}header{background:linear-gradient(120deg,#061a26,#0b5370);color:#fff;padding:28px 4%;display:flex;justify-content:space-between}.brand{color:#92f000;font-weight:800;letter-spacing:2px}h1{margin:5px 0}.meta{text-align:right;font-size:12px;line-height:1.7}main{max-width:1600px;margin:auto;padding:22px}.cards{display:grid;grid-template-columns:repeat(5,1fr);gap:13px}.card,.panel{background:#fff;border-radius:12px;box-shadow:0 3px 15px #1232}.card{padding:18px;border-top:4px solid #00a9c6}.card span{font-size:11px;color:#637b8b;text-transform:uppercase}.card strong{display:block;font-size:28px;color:#0b5370;margin-top:6px}.grid{display:grid;grid-template-columns:1fr 2fr;gap:16px;margin-top:16px}.panel{padding:18px}.bar{height:24px;background:#dce8ed;border-radius:12px;overflow:hidden;margin:6px 0 13px}.bar i{display:block;height:100%;background:linear-gradient(90deg,#00a9c6,#92f000)}.tools{display:flex;gap:9px;margin:16px 0}input,select,button{padding:10px;border:1px solid #aec3ce;border-radius:7px}input{flex:1}button{background:#0b5370;color:white;cursor:pointer}.table{overflow:auto;max-height:650px}table{width:100%;border-collapse:collapse;font-size:12px}th{background:#092c3d;color:white;padding:10px;text-align:left;position:sticky;top:0}td{padding:8px;border-bottom:1px solid #dce5ea;white-space:nowrap}tr:nth-child(even){background:#f4f8fa}footer{text-align:center;padding:22px;color:#687d8e}@media(max-width:900px){.cards{grid-template-columns:1fr 1fr}.grid{grid-template-columns:1fr}}@media print{.tools{display:none}.card,.panel{box-shadow:none;border:1px solid #ccd8df}.table{max-height:none}}</style></head><body>");
            // Title and user name go through E; only the fixed markup and the timestamp are
            // appended raw.
            html.Append("<header><div><div class='brand'>PRISAVIA-X · INGENIERÍA DIGITAL INDUSTRIAL</div><h1>Reporte profesional de Data Manager</h1><div>").Append(E(title)).Append("</div></div><div class='meta'>Generado: ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append("<br>Usuario: ").Append(E(Environment.UserName)).Append("<br>Base SQLite independiente del proyecto</div></header><main><section class='cards'>");
            // The percentage is rounded to one decimal: 2 complete rows out of 3 give 66.666…,
            // which shows as 66.7 %. The discipline count treats blank as one distinct value.
            Card(html,"Elementos",rows.Count.ToString());Card(html,"Disciplinas",rows.Select(r=>r["Discipline"]).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString());Card(html,"Con TAG",withTag.ToString());Card(html,"Datos esenciales",Math.Round(complete*100.0/rows.Count,1).ToString()+" %");Card(html,"Archivos origen",source.ToString());
            html.Append("</section><section class='grid'><article class='panel'><h2>Distribución por disciplina</h2>");
            // Groups by exact discipline text, which is case-sensitive unlike the counts above,
            // puts blanks under "Sin disciplina" and lists the largest group first. Math.Round
            // uses banker's rounding, so 1 row out of 8 (12.5) gives a 12% bar.
            foreach(var group in rows.GroupBy(r=>string.IsNullOrWhiteSpace(r["Discipline"])?"Sin disciplina":r["Discipline"]).OrderByDescending(g=>g.Count())){int p=(int)Math.Round(group.Count()*100.0/rows.Count);html.Append("<b>").Append(E(group.Key)).Append("</b> · ").Append(group.Count()).Append("<div class='bar'><i style='width:").Append(p).Append("%'></i></div>");}
            html.Append("</article><article class='panel'><h2>Resumen ejecutivo</h2><p>El modelo contiene <b>").Append(rows.Count).Append(" elementos</b> distribuidos en ").Append(rows.Select(r=>r["Discipline"]).Distinct(StringComparer.OrdinalIgnoreCase).Count()).Append(" disciplinas. ").Append(withTag).Append(" registros tienen TAG y ").Append(complete).Append(" cuentan con la información esencial.</p><p>El detalle inferior conserva las columnas activas de PrisaVia-X Data Manager y permite búsqueda inmediata.</p></article></section><section class='panel' style='margin-top:16px'><div class='tools'><input id='q' placeholder='Buscar cualquier dato...' oninput='filterRows()'><select id='discipline' onchange='filterRows()'><option value=''>Todas las disciplinas</option>");
            // The filter options are distinct ignoring case, keep the first spelling met, and are
            // sorted by the default string order.
            foreach(string d in rows.Select(r=>r["Discipline"]).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x))html.Append("<option>").Append(E(d)).Append("</option>");
            html.Append("</select><button onclick='window.print()'>Imprimir / PDF</button></div><div class='table'><table id='data'><thead><tr>");
            foreach(var c in cols)html.Append("<th>").Append(E(c.Key)).Append("</th>");html.Append("</tr></thead><tbody>");
            // data-d holds the discipline text so the script can compare it, ignoring case, with
            // the selected option. A column absent from the row renders empty.
            foreach(var r in rows){html.Append("<tr data-d='").Append(E(r["Discipline"])).Append("'>");foreach(var c in cols)html.Append("<td>").Append(E(r.ContainsKey(c.Value)?r[c.Value]:"")).Append("</td>");html.Append("</tr>");}
            // filterRows shows a row only when its visible text, lowercased, contains the search
            // text and its data-d matches the chosen discipline. An empty box or an empty
            // selection matches every row.
            html.Append("</tbody></table></div></section></main><footer>PrisaVia-X · Ingeniería Digital Industrial · Daniel Ruiz Moreno · Documento confidencial</footer><script>function filterRows(){let q=document.getElementById('q').value.toLowerCase(),d=document.getElementById('discipline').value;document.querySelectorAll('#data tbody tr').forEach(r=>r.style.display=(!q||r.innerText.toLowerCase().includes(q))&&(!d||r.dataset.d.toLowerCase()===d.toLowerCase())?'':'none')}</script></body></html>");
            // Writes with a UTF-8 byte order mark and replaces any existing file at that path.
            File.WriteAllText(file,html.ToString(),new UTF8Encoding(true));
        }
        /// <summary>
        /// Label and value are both HTML-encoded, so the numbers and the " %" text pass through E
        /// as well.
        /// </summary>
        private static void Card(StringBuilder h,string label,string value){h.Append("<article class='card'><span>").Append(E(label)).Append("</span><strong>").Append(E(value)).Append("</strong></article>");}
        /// <summary>
        /// Null becomes an empty string before encoding, so a missing value renders as a blank
        /// cell.
        /// </summary>
        private static string E(string value){return WebUtility.HtmlEncode(value ?? "");}
        /// <summary>
        /// A saved document's database sits beside its file with the extension replaced, so
        /// C:\p\plant.nwd becomes C:\p\plant.melsalix.db. An unsaved one goes under AppData, named
        /// from the title (invalid file-name characters turned into '_') plus the hash code as 8
        /// hex digits.
        /// </summary>
        internal static string DatabasePath(Document doc){if(!string.IsNullOrWhiteSpace(doc.FileName))return Path.ChangeExtension(Path.GetFullPath(doc.FileName),".melsalix.db");string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"SelsaVel","Navisworks","SCDataManager","Temporales");Directory.CreateDirectory(folder);return Path.Combine(folder,(string.IsNullOrWhiteSpace(doc.Title)?"SinGuardar":new string(doc.Title.Select(ch=>Path.GetInvalidFileNameChars().Contains(ch)?'_':ch).ToArray()))+"_"+doc.GetHashCode().ToString("X8")+".melsalix.db");}
        /// <summary>
        /// A saved document hashes its full path in uppercase, so the same file reached with
        /// different letter case gets the same ID. An unsaved one hashes its title plus "|" plus
        /// the object's hash code. The hash is 32-bit FNV-1a over the UTF-16 characters, with
        /// wrapping allowed by unchecked, and is returned as 8 hex digits.
        /// </summary>
        internal static string ProjectId(Document doc){string raw=string.IsNullOrWhiteSpace(doc.FileName)?doc.Title+"|"+doc.GetHashCode().ToString():Path.GetFullPath(doc.FileName).ToUpperInvariant();unchecked{uint h=2166136261;foreach(char c in raw??""){h^=c;h*=16777619;}return h.ToString("X8");}}
    }
}
