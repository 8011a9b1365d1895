/*
 * Reads a tabular file into a list of dictionaries, each keyed by header text. A .csv file is
 * parsed as text; anything else is opened as an xlsx zip package and parsed with LINQ to XML,
 * using only the first worksheet part and the shared-string table. Both readers produce a matrix
 * of string rows for ToRows, which finds the header row, maps each later row onto it, turns date
 * serials into text and drops blank rows. NormalizeHeader maps a few header spellings onto one
 * form. DwgDatasheetResult holds a tag, a description and case-insensitive named values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Linq;
using System.Text;
using System.IO.Compression;
using System.Xml.Linq;
using Microsoft.Win32;
using Autodesk.Navisworks.Api;
namespace SelsaVel.Navisworks.MELSALIX.DataManager
{
    internal static class ExcelTableReader
    {
        internal static List<Dictionary<string,string>> Read(string file)
        {
            // Only the .csv extension, in any case, picks the text parser; every other extension
            // goes to the zip reader.
            return string.Equals(Path.GetExtension(file),".csv",StringComparison.OrdinalIgnoreCase)?ReadCsv(file):ReadXlsx(file);
        }

        private static List<Dictionary<string,string>> ReadXlsx(string file)
        {
            using(ZipArchive zip=ZipFile.OpenRead(file))
            {
                XNamespace ns="http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                List<string> strings=new List<string>();
                ZipArchiveEntry ss=zip.GetEntry("xl/sharedStrings.xml");
                if(ss!=null)
                {
                    using(Stream st=ss.Open())
                    {
                        XDocument doc=XDocument.Load(st);
                        // A rich-text string split across several t runs is joined into one. Its
                        // position in the list matches the shared-string index the sheet cells
                        // use.
                        foreach(XElement si in doc.Descendants(ns+"si"))
                            strings.Add(string.Concat(si.Descendants(ns+"t").Select(t=>t.Value)));
                    }
                }
                ZipArchiveEntry sheet=zip.GetEntry("xl/worksheets/sheet1.xml");
                if(sheet==null)throw new InvalidDataException("El libro no contiene una primera hoja válida.");
                List<List<string>> matrix=new List<List<string>>();
                using(Stream st=sheet.Open())
                {
                    XDocument doc=XDocument.Load(st);
                    foreach(XElement row in doc.Descendants(ns+"row"))
                    {
                        Dictionary<int,string> cells=new Dictionary<int,string>();
                        foreach(XElement cell in row.Elements(ns+"c"))
                        {
                            // A cell without an r attribute is treated as A1, column 0, so several
                            // such cells in one row overwrite each other.
                            string reference=(string)cell.Attribute("r")??"A1";
                            int col=ColumnIndex(reference);
                            string type=(string)cell.Attribute("t")??"";
                            string val="";
                            if(type=="inlineStr") val=string.Concat(cell.Descendants(ns+"t").Select(t=>t.Value));
                            else
                            {
                                val=(string)cell.Element(ns+"v")??"";
                                int index;
                                // For type "s", v holds a shared-string index; an index that fails
                                // to parse or is out of range leaves the raw text. Numbers,
                                // booleans and date serials keep their raw v text, and ToRows
                                // converts dates later.
                                if(type=="s"&&int.TryParse(val,out index)&&index>=0&&index<strings.Count)val=strings[index];
                            }
                            cells[col]=val;
                        }
                        // The row list is sized to the highest column plus one, and gaps are
                        // filled with "". For example, cells in A and C give ["a", "", "c"].
                        int max=cells.Count==0?0:cells.Keys.Max()+1;
                        List<string> line=Enumerable.Repeat("",max).ToList();
                        foreach(KeyValuePair<int,string> item in cells)line[item.Key]=item.Value;
                        matrix.Add(line);
                    }
                }
                return ToRows(matrix);
            }
        }
        private static int ColumnIndex(string reference)
        {
            // Reads the leading letters as a base-26 number with no zero digit and returns it
            // zero-based. For example, "AB7" gives 1*26+2 = 28, which returns 27. A reference with
            // no letters returns 0.
            int number=0;foreach(char ch in reference){if(!char.IsLetter(ch))break;number=number*26+(char.ToUpperInvariant(ch)-'A'+1);}return Math.Max(0,number-1);
        }
        private static List<Dictionary<string,string>> ReadCsv(string file)
        {
            // A first line "sep=X" sets the delimiter to X and is skipped; a bare "sep=" falls
            // back to ';'. Otherwise ';' is used only when the first line has more semicolons than
            // commas, so a tie keeps ','.
            string[] lines=File.ReadAllLines(file,Encoding.UTF8);char delimiter=',';int start=0;
            if(lines.Length>0&&lines[0].StartsWith("sep="))
            {
                delimiter=lines[0].Length>4?lines[0][4]:';';start=1;
            }
            else if(lines.Length>0&&lines[0].Count(x=>x==';')>lines[0].Count(x=>x==','))delimiter=';';
            List<List<string>> matrix=new List<List<string>>();
            // A record whose quotes are left open goes on over the next lines, so a quoted cell
            // keeps its line breaks.
            for(int i=start;i<lines.Length;i++){string record=lines[i];while(record.Count(x=>x=='"')%2==1&&i+1<lines.Length)record+="\n"+lines[++i];matrix.Add(ParseLine(record,delimiter));}
            return ToRows(matrix);
        }
        private static List<string> ParseLine(string line,char delimiter)
        {
            List<string> result=new List<string>();StringBuilder cur=new StringBuilder();bool quoted=false;
            for(int i=0;i<line.Length;i++)
            {
                char ch=line[i];
                if(ch=='"')
                {
                    // Inside quotes, a doubled quote adds one literal quote; any other quote
                    // toggles quoted mode and is not stored. For example, a;"b;""c""";d parses to
                    // a, b;"c" and d.
                    if(quoted&&i+1<line.Length&&line[i+1]=='"'){cur.Append('"');i++;}else quoted=!quoted;
                }
                else if(ch==delimiter&&!quoted){result.Add(cur.ToString());cur.Clear();}
                else cur.Append(ch);
            }
            // The last cell is always added, so an empty line yields one empty cell and a trailing
            // delimiter yields a trailing empty cell.
            result.Add(cur.ToString());return result;
        }
        private static List<Dictionary<string,string>> ToRows(List<List<string>> matrix)
        {
            // The header row is the first row with a cell equal to "Disciplina" (trimmed, ignoring
            // case) and a cell whose normalized text is exactly "TAG / NAME" or "NAME", which is
            // case-sensitive. All rows above it are ignored.
            int headerIndex=matrix.FindIndex(r=>r.Any(x=>string.Equals((x??"").Trim(),"Disciplina",StringComparison.OrdinalIgnoreCase))&&r.Any(x=>NormalizeHeader(x)=="TAG / NAME"||NormalizeHeader(x)=="NAME"));
            if(headerIndex<0)throw new InvalidDataException("No se encontró la fila de encabezados. Debe contener Disciplina y TAG / NAME.");
            List<string> headers=matrix[headerIndex].Select(x=>NormalizeHeader(x)).ToList();
            List<Dictionary<string,string>> rows=new List<Dictionary<string,string>>();
            for(int r=headerIndex+1;r<matrix.Count;r++)
            {
                Dictionary<string,string> d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                for(int c=0;c<headers.Count;c++)
                {
                    // Columns with a blank header are skipped. When two headers repeat the same
                    // name, the later column's value wins.
                    if(string.IsNullOrWhiteSpace(headers[c]))continue;
                    string value=c<matrix[r].Count?(matrix[r][c]??"").Trim():"";
                    double number;
                    // Under a header containing "Fecha", a number above 1000 is read as an OLE
                    // Automation date serial and rewritten as yyyy-MM-dd. Text and smaller numbers
                    // are kept as they are.
                    if(headers[c].IndexOf("Fecha",StringComparison.OrdinalIgnoreCase)>=0&&double.TryParse(value,System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out number)&&number>1000)
                        value=DateTime.FromOADate(number).ToString("yyyy-MM-dd");
                    d[headers[c]]=value;
                }
                // Rows shorter than the header are padded with "", and rows whose values are all
                // blank are dropped.
                if(d.Values.Any(x=>!string.IsNullOrWhiteSpace(x)))rows.Add(d);
            }
            return rows;
        }
        /// <summary>
        /// Only exact matches, after trimming and ignoring case, are renamed. The accented
        /// spellings are already in the target form and pass through unchanged.
        /// </summary>
        internal static string NormalizeHeader(string value)
        {
            string v=(value??"").Trim();
            if(string.Equals(v,"Descripcion",StringComparison.OrdinalIgnoreCase))return "Descripción";
            if(string.Equals(v,"presion",StringComparison.OrdinalIgnoreCase))return "Presión diseño (mbarg)";
            if(string.Equals(v,"temperatura",StringComparison.OrdinalIgnoreCase))return "Temp. diseño (°C)";
            return v;
        }
    }

    internal sealed class DwgDatasheetResult
    {
        internal string Tag="";
        internal string Description="";
        /// <summary>
        /// The dictionary reference is readonly and its keys ignore case, but its entries can still
        /// be changed.
        /// </summary>
        internal readonly Dictionary<string,string> Values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Recomputed on every read, and counts only non-blank values.
        /// </summary>
        internal int ValueCount{get{return Values.Count(x=>!string.IsNullOrWhiteSpace(x.Value));}}
    }
}
