/*
 * Stores per-element progress records and level colors for each discipline in one XML project
 * file. That file sits beside the open Navisworks document, or in a temporary folder when the
 * document has no file name. Load reads a discipline's Elementos node into a dictionary keyed by
 * element id and caches it under the project path plus the discipline. Save and SaveColors reopen
 * the whole file, replace only their own node under that discipline's Disciplina element, and
 * write it back through a temp file; Save also refreshes the cache. ModelData turns model items
 * into ids, property values and display paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Navisworks.Api;
using Color = System.Drawing.Color;

namespace SelsaVel.Navisworks.MELSALIX
{
    /// <summary>
    /// One history entry: the progress value set, when, by whom and with what notes.
    /// </summary>
    internal sealed class ProgressChange
    {
        public int Progress;
        public DateTime Updated;
        public string User;
        public string Notes;
    }

    /// <summary>
    /// Current state of one tracked model element. Id is the dictionary key in Load and Save, and
    /// records with an empty Id are dropped when loading.
    /// </summary>
    internal sealed class ProgressRecord
    {
        public string Id;
        public string Guid;
        public string Name;
        public string Tag;
        public string Type;
        public string SourceFile;
        public string ModelPath;
        public int Progress;
        public DateTime Updated;
        public string User;
        public string Notes;
        /// <summary>
        /// Keys compare without case, so BORE and bore name the same technical property.
        /// </summary>
        public readonly Dictionary<string, string> Technical = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<ProgressChange> History = new List<ProgressChange>();
    }

    /// <summary>
    /// The default branches cover Civil and any other enum value.
    /// </summary>
    internal static class ModuleInfo
    {
        internal static string Title(Discipline d)
        {
            switch (d)
            {
                case Discipline.Equipos: return "Equipment Progress";
                case Discipline.Tuberias: return "Piping Progress";
                case Discipline.Instrumentos: return "Instrument Progress";
                case Discipline.Estructuras: return "Structural Progress";
                default: return "Civil Progress";
            }
        }
        internal static string Singular(Discipline d)
        {
            switch (d)
            {
                case Discipline.Equipos: return "equipo";
                case Discipline.Tuberias: return "tubería";
                case Discipline.Instrumentos: return "instrumento";
                case Discipline.Estructuras: return "estructura";
                default: return "elemento civil";
            }
        }
        internal static string Key(Discipline d) { return d.ToString().ToLowerInvariant(); }
    }

    internal static class ProgressStore
    {
        /// <summary>
        /// Folder under the user's roaming application data; it is created on every read, so
        /// callers can write into it at once.
        /// </summary>
        internal static string DataFolder
        {
            get
            {
                string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelsaVel", "Navisworks", "MELSALIX");
                Directory.CreateDirectory(f);
                return f;
            }
        }

        /// <summary>
        /// Resolved on each read from the active document, so the path follows document switches. A
        /// saved model keeps its folder and name with only the extension changed, e.g. Planta.nwd
        /// gives Planta.scnavis.
        /// </summary>
        internal static string ProjectFile
        {
            get
            {
                Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                string original = doc == null ? "" : doc.FileName;
                if (!string.IsNullOrWhiteSpace(original))
                {
                    string nwd = Path.GetFullPath(original);
                    return Path.ChangeExtension(nwd, ".scnavis");
                }
                // Without a file name the title is used: SinProyecto when no document is open,
                // SinGuardar when the title is blank. Characters invalid in file names become
                // underscores, e.g. A/B gives A_B.
                string name = doc == null ? "SinProyecto" : doc.Title;
                if (string.IsNullOrWhiteSpace(name)) name = "SinGuardar";
                string safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                // The document object's hash code is appended as eight hex digits, so the name
                // also depends on the document object; with no document it is 0.
                string documentId = doc == null ? "0" : doc.GetHashCode().ToString("X8");
                string temporal = Path.Combine(DataFolder, "Proyectos_temporales");
                Directory.CreateDirectory(temporal);
                return Path.Combine(temporal, safe + "_" + documentId + ".scnavis");
            }
        }

        // Compatibilidad con los módulos actuales: la ruta es lo único que cambia,
        // no la forma de llamar a Load/Save.
        internal static string DataFile(Discipline d)
        {
            // Every discipline maps to the same file, and disciplines are kept apart by their
            // Disciplina nodes inside it.
            return ProjectFile;
        }

        /// <summary>
        /// Loaded dictionaries keyed by CacheKey, without case. Load hands out the cached instance
        /// itself, so every caller shares it.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, ProgressRecord>> cache = new Dictionary<string, Dictionary<string, ProgressRecord>>(StringComparer.OrdinalIgnoreCase);
        private static readonly object sync = new object();

        /// <summary>
        /// The key includes the project path, so each document and discipline pair gets its own
        /// entry, e.g. Planta.scnavis|Equipos.
        /// </summary>
        private static string CacheKey(Discipline d)
        {
            return ProjectFile + "|" + d.ToString();
        }

        /// <summary>
        /// Returns the parsed project, or a new document with only the MELSALIX root when the file
        /// is missing or cannot be parsed. Saving such a new document over a damaged file leaves
        /// the old content in the .bak file.
        /// </summary>
        private static XDocument OpenProject()
        {
            string file = ProjectFile;
            if (File.Exists(file))
            {
                try { return XDocument.Load(file); }
                catch { /* Se reemplaza si el archivo está dañado. */ }
            }
            return new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("MELSALIX",
                    new XAttribute("version", "1.0"),
                    new XAttribute("proyecto", Path.GetFileNameWithoutExtension(file))));
        }

        /// <summary>
        /// Matches the nombre attribute against the enum name without case. With create set, a
        /// missing node is appended to the root; otherwise null is returned.
        /// </summary>
        private static XElement DisciplineNode(XDocument doc, Discipline d, bool create)
        {
            XElement node = doc.Root.Elements("Disciplina").FirstOrDefault(x => string.Equals((string)x.Attribute("nombre"), d.ToString(), StringComparison.OrdinalIgnoreCase));
            if (node == null && create)
            {
                node = new XElement("Disciplina", new XAttribute("nombre", d));
                doc.Root.Add(node);
            }
            return node;
        }

        /// <summary>
        /// The new content is written completely to a .tmp file before the project file is touched,
        /// so a failing write leaves the old file in place.
        /// </summary>
        private static void SaveProject(XDocument doc)
        {
            string file = ProjectFile;
            string folder = Path.GetDirectoryName(file);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            string tmp = file + ".tmp";
            doc.Save(tmp);
            if (File.Exists(file))
            {
                // File.Replace swaps in the temp file and keeps the previous version as .bak. If
                // it throws, the same result is built by copy, delete and move.
                try { File.Replace(tmp, file, file + ".bak", true); }
                catch { File.Copy(file, file + ".bak", true); File.Delete(file); File.Move(tmp, file); }
            }
            else File.Move(tmp, file);
        }

        /// <summary>
        /// Returns the cached dictionary unless refresh is set. Otherwise it rebuilds the
        /// dictionary from disk and caches it, even when it is empty.
        /// </summary>
        internal static Dictionary<string, ProgressRecord> Load(Discipline d, bool refresh = false)
        {
            string key = CacheKey(d);
            Dictionary<string, ProgressRecord> result;
            if (!refresh && cache.TryGetValue(key, out result)) return result;

            result = new Dictionary<string, ProgressRecord>(StringComparer.OrdinalIgnoreCase);
            string file = ProjectFile;
            // A missing project file is first created empty, with a second existence check under
            // the lock. Failures here are ignored and the method goes on with an empty result.
            if (!File.Exists(file))
            {
                try { lock (sync) { if (!File.Exists(file)) SaveProject(OpenProject()); } }
                catch { }
            }

            if (File.Exists(file))
            {
                // Any read or parse error ends the loop and keeps whatever records were added
                // before it; those are then cached.
                try
                {
                    XDocument proyecto = XDocument.Load(file);
                    XElement disciplina = DisciplineNode(proyecto, d, false);
                    XElement elementos = disciplina == null ? null : disciplina.Element("Elementos");
                    if (elementos != null)
                    {
                        foreach (XElement x in elementos.Elements("Elemento"))
                        {
                            var rec = new ProgressRecord
                            {
                                Id = (string)x.Attribute("id") ?? "",
                                Guid = (string)x.Attribute("guid") ?? "",
                                Name = (string)x.Attribute("nombre") ?? "",
                                Tag = (string)x.Attribute("tag") ?? "",
                                Type = (string)x.Attribute("tipo") ?? "",
                                SourceFile = (string)x.Attribute("origen") ?? "",
                                ModelPath = (string)x.Attribute("ruta") ?? "",
                                Progress = Number(x.Attribute("avance")),
                                Updated = Date(x.Attribute("actualizado")),
                                User = (string)x.Attribute("usuario") ?? "",
                                Notes = (string)x.Element("Notas") ?? ""
                            };
                            XElement props = x.Element("Propiedades");
                            // Properties without a nombre attribute are stored under the empty
                            // key, and a repeated name keeps the last value.
                            if (props != null) foreach (XElement p in props.Elements("Propiedad")) rec.Technical[(string)p.Attribute("nombre") ?? ""] = p.Value ?? "";
                            XElement hist = x.Element("Historial");
                            if (hist != null) foreach (XElement h in hist.Elements("Cambio")) rec.History.Add(new ProgressChange { Progress = Number(h.Attribute("avance")), Updated = Date(h.Attribute("fecha")), User = (string)h.Attribute("usuario") ?? "", Notes = h.Value ?? "" });
                            // Elements with no id are skipped, and a repeated id keeps the later
                            // element.
                            if (rec.Id.Length > 0) result[rec.Id] = rec;
                        }
                    }
                }
                catch { }
            }
            cache[key] = result;
            return result;
        }

        // A value that does not parse reads as a missing one, so one damaged attribute does not
        // stop the load and the record is kept.
        private static int Number(XAttribute a)
        {
            int value;
            // The invariant culture keeps the parse independent of the user's regional settings.
            return a != null && int.TryParse(a.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// The explicit DateTime? conversion gives null for a missing attribute and throws
        /// FormatException for text it cannot parse; both cases end as DateTime.MinValue. Save
        /// writes the round-trip o format, which reads back here.
        /// </summary>
        private static DateTime Date(XAttribute a)
        {
            try { return (DateTime?)a ?? DateTime.MinValue; }
            catch (FormatException) { return DateTime.MinValue; }
        }

        /// <summary>
        /// Imports an older single-discipline XML file into the project file: the equipment file
        /// for Equipos and the piping file for any other discipline. The legacy file is left in
        /// place, and any error is ignored.
        /// </summary>
        private static void MigrateLegacy(Discipline d, string target)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelsaVel", "Navisworks", d == Discipline.Equipos ? "PorcentajeAvanceEquipos" : "AvanceTuberias");
            string legacy = Path.Combine(folder, d == Discipline.Equipos ? "avance_equipos.xml" : "avance_tuberias.xml");
            if (!File.Exists(legacy)) return;
            try
            {
                var result = new Dictionary<string, ProgressRecord>(StringComparer.OrdinalIgnoreCase);
                XDocument doc = XDocument.Load(legacy);
                foreach (XElement x in doc.Root.Elements())
                {
                    string id = (string)x.Attribute("id") ?? "";
                    if (id.Length == 0) continue;
                    // The Guid field is filled, in the hyphenated D format, only when the id
                    // parses as a GUID.
                    Guid g; bool isGuid = Guid.TryParse(id, out g);
                    var rec = new ProgressRecord { Id = id, Guid = isGuid ? g.ToString("D") : "", Name = (string)x.Attribute("nombre") ?? "", Tag = (string)x.Attribute("tag") ?? "", Progress = Number(x.Attribute("avance")), Updated = Date(x.Attribute("actualizado")), User = (string)x.Attribute("usuario") ?? "", Notes = (string)x.Element("Notas") ?? "" };
                    if (d == Discipline.Tuberias)
                    {
                        string bore = (string)x.Attribute("bore") ?? "";
                        string tbor = (string)x.Attribute("tbor") ?? "";
                        // Only non-empty values are kept, under the same upper-case keys Capture
                        // uses for piping.
                        if (bore.Length > 0) rec.Technical["BORE"] = bore;
                        if (tbor.Length > 0) rec.Technical["TBOR"] = tbor;
                    }
                    XElement hist = x.Element("Historial");
                    if (hist != null) foreach (XElement h in hist.Elements("Cambio")) rec.History.Add(new ProgressChange { Progress = Number(h.Attribute("avance")), Updated = Date(h.Attribute("fecha")), User = (string)h.Attribute("usuario") ?? "", Notes = h.Value ?? "" });
                    // A record without history gets one entry built from its current values, so
                    // each imported record starts with at least one change.
                    if (rec.History.Count == 0) rec.History.Add(new ProgressChange { Progress = rec.Progress, Updated = rec.Updated, User = rec.User, Notes = rec.Notes });
                    result[id] = rec;
                }
                // Replaces this discipline's whole Elementos node with the imported records and
                // refreshes the cache.
                Save(d, result);
            }
            catch { }
        }

        /// <summary>
        /// Reopens the project so that other disciplines and this discipline's colors survive. It
        /// then rebuilds Elementos from the records ordered by name, with each history ordered by
        /// date, and writes everything back under the lock. Afterwards the cache holds the caller's
        /// dictionary instance.
        /// </summary>
        internal static void Save(Discipline d, Dictionary<string, ProgressRecord> records)
        {
            lock (sync)
            {
                XDocument proyecto = OpenProject();
                XElement disciplina = DisciplineNode(proyecto, d, true);
                XElement elementos = new XElement("Elementos");
                foreach (var r in records.Values.OrderBy(x => x.Name))
                    elementos.Add(new XElement("Elemento",
                        new XAttribute("id", r.Id ?? ""),
                        new XAttribute("guid", r.Guid ?? ""),
                        new XAttribute("nombre", r.Name ?? ""),
                        new XAttribute("tag", r.Tag ?? ""),
                        new XAttribute("tipo", r.Type ?? ""),
                        new XAttribute("origen", r.SourceFile ?? ""),
                        new XAttribute("ruta", r.ModelPath ?? ""),
                        new XAttribute("avance", r.Progress),
                        new XAttribute("actualizado", r.Updated.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("usuario", r.User ?? ""),
                        new XElement("Notas", r.Notes ?? ""),
                        new XElement("Propiedades", r.Technical.Select(p => new XElement("Propiedad", new XAttribute("nombre", p.Key), p.Value ?? ""))),
                        new XElement("Historial", r.History.OrderBy(x => x.Updated).Select(c => new XElement("Cambio", new XAttribute("avance", c.Progress), new XAttribute("fecha", c.Updated.ToString("o", CultureInfo.InvariantCulture)), new XAttribute("usuario", c.User ?? ""), c.Notes ?? ""))) ));

                XElement actual = disciplina.Element("Elementos");
                // A new Elementos node goes first in the discipline node; an existing one is
                // swapped out in place.
                if (actual == null) disciplina.AddFirst(elementos); else actual.ReplaceWith(elementos);
                SaveProject(proyecto);
                cache[CacheKey(d)] = records;
            }
        }

        /// <summary>
        /// Progress levels in percent; LoadColors defaults and SaveColors cover exactly these five.
        /// </summary>
        internal static readonly int[] Levels = { 10, 30, 50, 80, 100 };

        internal static Dictionary<int, Color> LoadColors(Discipline d)
        {
            var res = new Dictionary<int, Color>
            {
                { 10, Color.FromArgb(220, 53, 69) }, { 30, Color.FromArgb(255, 140, 0) },
                { 50, Color.FromArgb(255, 215, 0) }, { 80, Color.FromArgb(0, 123, 255) },
                { 100, Color.FromArgb(40, 167, 69) }
            };
            // Stored colors overwrite defaults only for levels already in the dictionary, so other
            // levels in the file are ignored. A missing or non-numeric attribute throws, which
            // ends the loop but keeps the colors applied before it.
            string file = ProjectFile;
            if (File.Exists(file))
            {
                try
                {
                    XDocument doc = XDocument.Load(file);
                    XElement disciplina = DisciplineNode(doc, d, false);
                    XElement cs = disciplina == null ? null : disciplina.Element("Colores");
                    if (cs != null)
                        foreach (XElement e in cs.Elements("Color"))
                        {
                            int p = (int)e.Attribute("avance");
                            if (res.ContainsKey(p)) res[p] = Color.FromArgb((int)e.Attribute("argb"));
                        }
                }
                catch { }
            }
            return res;
        }

        /// <summary>
        /// Writes one Color per level as an int ARGB value, which LoadColors turns back with
        /// Color.FromArgb. c must hold all five levels, or the indexing throws before anything is
        /// saved.
        /// </summary>
        internal static void SaveColors(Discipline d, Dictionary<int, Color> c)
        {
            lock (sync)
            {
                XDocument doc = OpenProject();
                XElement disciplina = DisciplineNode(doc, d, true);
                XElement xml = new XElement("Colores", Levels.Select(p => new XElement("Color", new XAttribute("avance", p), new XAttribute("argb", c[p].ToArgb()))));
                XElement actual = disciplina.Element("Colores");
                if (actual == null) disciplina.Add(xml); else actual.ReplaceWith(xml);
                SaveProject(doc);
            }
        }
    }

    internal static class ModelData
    {
        /// <summary>
        /// Uses the instance GUID in D format when it is set. Otherwise it builds SIN-GUID- plus
        /// the Stable hash of the display name and Entity Handle joined by a bar, so the id repeats
        /// across sessions while those two values stay the same.
        /// </summary>
        internal static string Id(ModelItem item)
        {
            if (item.InstanceGuid != Guid.Empty) return item.InstanceGuid.ToString("D");
            return "SIN-GUID-" + Stable(item.DisplayName + "|" + Property(item, "Entity Handle")).ToString("X8");
        }

        /// <summary>
        /// Checks every category for the first property whose display or internal name matches
        /// without case. A null value gives an empty string, and a value whose display text throws
        /// is skipped so the search goes on. Returns empty when nothing matches.
        /// </summary>
        internal static string Property(ModelItem item, string name)
        {
            foreach (PropertyCategory cat in item.PropertyCategories)
                foreach (DataProperty p in cat.Properties)
                    if (string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        try { return p.Value == null ? "" : p.Value.ToDisplayString(); } catch { }
                    }
            return "";
        }

        /// <summary>
        /// Tries the names in order and returns the first non-blank value, or empty when all are
        /// blank or missing.
        /// </summary>
        internal static string First(ModelItem item, params string[] names)
        {
            foreach (string n in names)
            {
                string v = Property(item, n);
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return "";
        }

        internal static string PathOf(ModelItem item)
        {
            // Joins the non-blank display names of the item and its ancestors with " / ", in the
            // reverse of the AncestorsAndSelf order.
            return string.Join(" / ", item.AncestorsAndSelf.Reverse().Select(x => x.DisplayName).Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// The default list covers Equipos and any other value. Only non-blank values are kept,
        /// each under its list name.
        /// </summary>
        internal static Dictionary<string, string> Capture(ModelItem item, Discipline d)
        {
            string[] props;
            switch (d)
            {
                case Discipline.Tuberias: props = new[] { "BORE", "TBOR", "LINE", "LINE NUMBER", "SPEC", "SYSTEM", "AREA" }; break;
                case Discipline.Instrumentos: props = new[] { "TYPE", "SERVICE", "LINE", "SYSTEM", "AREA" }; break;
                case Discipline.Estructuras: props = new[] { "TYPE", "MATERIAL", "SECTION", "LEVEL", "ZONE", "AREA" }; break;
                case Discipline.Civil: props = new[] { "TYPE", "MATERIAL", "CONCRETE", "LEVEL", "ZONE", "AREA" }; break;
                default: props = new[] { "TYPE", "DESC", "OWNER", "AREA", "POS", "SYSTEM" }; break;
            }
            var res = new Dictionary<string, string>();
            foreach (string p in props) { string v = Property(item, p); if (!string.IsNullOrWhiteSpace(v)) res[p] = v; }
            return res;
        }

        /// <summary>
        /// Polynomial hash that starts at 23 and multiplies by 31 per character, with overflow
        /// wrapping inside unchecked. For A: 23*31+65 = 778, which Id shows as 0000030A. For AB:
        /// 778*31+66 = 24184, or 00005E78. Null hashes like an empty string, giving 23.
        /// </summary>
        private static int Stable(string s)
        {
            unchecked
            {
                int h = 23;
                foreach (char c in s ?? "") h = h * 31 + c;
                return h;
            }
        }
    }
}
