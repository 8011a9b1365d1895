/*
 * Keeps review data in XML files whose location is derived on every call from the active
 * Navisworks document: next to the saved model, or under a temporary data folder when the document
 * has no file name. ProjectFile anchors every other path: the review list (.screviews), the
 * project metadata (.screviewproject) and the capture folder all sit beside it. Load and Save
 * round-trip ReviewRecord lists through LoadDocument and Node. Save writes through a temporary
 * file and keeps the previous version as .bak, which Load falls back to. LoadProject and
 * SaveProject keep a history of project-review entries and mark one as active. Because paths
 * follow the active document, switching documents between a load and a save changes which files
 * are touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Navisworks.Api;

namespace SelsaVel.Navisworks.MELSALIX.Reviews
{
    internal static class ReviewStore
    {
        /// <summary>
        /// Only Save takes this lock, so concurrent saves cannot interleave their .tmp/.bak file
        /// moves; loads and project saves run without it.
        /// </summary>
        private static readonly object Sync = new object();

        internal static string ProjectFile
        {
            get
            {
                // Example: a document saved as "Model.nwd" maps to "Model.screviews" in the same
                // folder, with the path made absolute first.
                Document doc = global::Autodesk.Navisworks.Api.Application.ActiveDocument;
                string fileName = doc == null ? "" : doc.FileName;
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    return Path.ChangeExtension(Path.GetFullPath(fileName), ".screviews");
                }
                // No file name: the name is built from the title ("SinProyecto" without a
                // document, "SinGuardar" for a blank title) plus the document's hash code as 8 hex
                // digits, or "0" with no document.
                string title = doc == null ? "SinProyecto" : doc.Title;
                if (string.IsNullOrWhiteSpace(title)) title = "SinGuardar";
                string safeTitle = Safe(title);
                string root = Path.Combine(ProgressStore.DataFolder, "Revisiones_temporales");
                // Created here because callers write to this path without creating its folder
                // first.
                Directory.CreateDirectory(root);
                return Path.Combine(root, safeTitle + "_" + (doc == null ? "0" : doc.GetHashCode().ToString("X8")) + ".screviews");
            }
        }

        internal static string CaptureFolder
        {
            get
            {
                // Captures live in SC_Revisiones\Capturas under the project file's folder; the
                // folder is created on every access.
                string folder = Path.GetDirectoryName(ProjectFile);
                string captures = Path.Combine(folder, "SC_Revisiones", "Capturas");
                Directory.CreateDirectory(captures);
                return captures;
            }
        }

        /// <summary>
        /// Same folder and base name as ProjectFile, only the extension differs.
        /// </summary>
        internal static string ProjectInfoFile { get { return Path.ChangeExtension(ProjectFile, ".screviewproject"); } }

        internal static ReviewProjectInfo LoadProject()
        {
            // Returned whenever no stored project can be read; each call generates a new Id, so
            // two failed loads never share an identity.
            ReviewProjectInfo fallback = new ReviewProjectInfo { Id = Guid.NewGuid().ToString("D"), Created = DateTime.Now, ProjectName = Path.GetFileNameWithoutExtension(ProjectFile), Reviewer = Environment.UserName };
            if (!File.Exists(ProjectInfoFile)) return fallback;
            try
            {
                XElement root = XElement.Load(ProjectInfoFile);
                // Two layouts are accepted: a single ProyectoRevision root, or a
                // HistorialRevisionesProyecto root holding many RevisionProyecto entries.
                if (root.Name.LocalName == "ProyectoRevision") return Project(root) ?? fallback;
                string active = (string)root.Attribute("activa") ?? "";
                // Prefers the entry whose id matches the root's "activa" attribute; otherwise
                // takes the greatest "creada" string, which orders chronologically because
                // ProjectNode writes round-trip ISO timestamps.
                XElement selected = root.Elements("RevisionProyecto").FirstOrDefault(n => (string)n.Attribute("id") == active) ?? root.Elements("RevisionProyecto").OrderByDescending(n => (string)n.Attribute("creada")).FirstOrDefault();
                return selected == null ? fallback : Project(selected) ?? fallback;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Example: numbers "REV-0007", "rev-12" and "X-3" give a maximum of 12, so the result is
        /// "REV-0013"; entries without the prefix or with a non-numeric tail are skipped, and an
        /// empty list gives "REV-0001".
        /// </summary>
        internal static string NextNumber(IEnumerable<ReviewRecord> records)
        {
            int maximum = 0;
            foreach (ReviewRecord record in records)
            {
                int value;
                if (record.Number.StartsWith("REV-", StringComparison.OrdinalIgnoreCase) && int.TryParse(record.Number.Substring(4), out value) && value > maximum) maximum = value;
            }
            // "0000" pads to at least four digits; 10000 and above print in full.
            return "REV-" + (maximum + 1).ToString("0000");
        }

        /// <summary>
        /// Inserts or replaces p by Id in the history file and marks it active, so the next
        /// LoadProject returns it. A blank p.Id is filled in on the caller's object.
        /// </summary>
        internal static void SaveProject(ReviewProjectInfo p)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProjectInfoFile));
            if (string.IsNullOrWhiteSpace(p.Id)) p.Id = Guid.NewGuid().ToString("D");
            XElement history = new XElement("HistorialRevisionesProyecto", new XAttribute("version", "2.0"));
            if (File.Exists(ProjectInfoFile))
            {
                try
                {
                    XElement existing = XElement.Load(ProjectInfoFile);
                    // A single-entry file is converted to the history layout, keeping the old
                    // entry alongside the new one.
                    if (existing.Name.LocalName == "HistorialRevisionesProyecto") history = existing;
                    else if (existing.Name.LocalName == "ProyectoRevision")
                    {
                        ReviewProjectInfo old = Project(existing);
                        if (string.IsNullOrWhiteSpace(old.Id)) old.Id = Guid.NewGuid().ToString("D");
                        history.Add(ProjectNode(old));
                    }
                }
                catch { }
            }
            XElement found = history.Elements("RevisionProyecto").FirstOrDefault(n => (string)n.Attribute("id") == p.Id);
            // Replacing in place keeps the entry's position; a new Id is appended.
            if (found != null) found.ReplaceWith(ProjectNode(p)); else history.Add(ProjectNode(p));
            history.SetAttributeValue("activa", p.Id);
            history.Save(ProjectInfoFile);
        }

        /// <summary>
        /// Missing attributes get defaults: a new Guid for id, 30 for etapa, "Diseño" for tipo,
        /// "Revisor" for a participant role, and DateTime.MinValue for unparseable dates.
        /// </summary>
        private static ReviewProjectInfo Project(XElement x)
        {
            ReviewProjectInfo p = new ReviewProjectInfo
            {
                Id = (string)x.Attribute("id") ?? Guid.NewGuid().ToString("D"),
                Created = Date((string)x.Attribute("creada")),
                ProjectName = (string)x.Attribute("nombre") ?? "", ProjectCode = (string)x.Attribute("codigo") ?? "",
                Client = (string)x.Attribute("cliente") ?? "", ClientLogoPath = (string)x.Attribute("logoCliente") ?? "",
                ReviewName = (string)x.Attribute("revision") ?? "", ReviewType = (string)x.Attribute("tipo") ?? "Diseño",
                Stage = (int?)x.Attribute("etapa") ?? 30, Reviewer = (string)x.Attribute("revisor") ?? "",
                Company = (string)x.Attribute("empresa") ?? "Empresa Ejemplo · Consultoría Técnica", CompanyLogoPath = (string)x.Attribute("logoEmpresa") ?? "",
                ReviewDate = Date((string)x.Attribute("fecha"))
            };
            XElement participants = x.Element("Participantes");
            if (participants != null) foreach (XElement n in participants.Elements("Participante")) p.Participants.Add(new ReviewParticipant
            { Name = (string)n.Attribute("nombre") ?? "", Company = (string)n.Attribute("empresa") ?? "", Discipline = (string)n.Attribute("disciplina") ?? "", Role = (string)n.Attribute("rol") ?? "Revisor", Email = (string)n.Attribute("correo") ?? "" });
            return p;
        }

        private static XElement ProjectNode(ReviewProjectInfo p)
        {
            // Attribute names must match Project exactly, or values are lost on the next load.
            return new XElement("RevisionProyecto",
                new XAttribute("id", p.Id ?? ""), new XAttribute("creada", Iso(p.Created == DateTime.MinValue ? DateTime.Now : p.Created)),
                new XAttribute("nombre", p.ProjectName ?? ""), new XAttribute("codigo", p.ProjectCode ?? ""), new XAttribute("cliente", p.Client ?? ""), new XAttribute("logoCliente", p.ClientLogoPath ?? ""),
                new XAttribute("revision", p.ReviewName ?? ""), new XAttribute("tipo", p.ReviewType ?? ""), new XAttribute("etapa", p.Stage), new XAttribute("revisor", p.Reviewer ?? ""),
                new XAttribute("empresa", p.Company ?? ""), new XAttribute("logoEmpresa", p.CompanyLogoPath ?? ""), new XAttribute("fecha", Iso(p.ReviewDate)),
                new XElement("Participantes", p.Participants.Select(item => new XElement("Participante",
                    new XAttribute("nombre", item.Name ?? ""), new XAttribute("empresa", item.Company ?? ""), new XAttribute("disciplina", item.Discipline ?? ""), new XAttribute("rol", item.Role ?? ""), new XAttribute("correo", item.Email ?? "")))));
        }

        /// <summary>
        /// A missing file means no reviews yet and gives an empty list.
        /// </summary>
        internal static List<ReviewRecord> Load()
        {
            List<ReviewRecord> result = new List<ReviewRecord>();
            string file = ProjectFile;
            if (!File.Exists(file)) return result;
            try { return LoadDocument(file); }
            catch
            {
                // The .bak is the previous version kept by Save, so recovery returns the data as
                // of the save before last.
                string backup = file + ".bak";
                if (File.Exists(backup)) { try { return LoadDocument(backup); } catch { } }
                // Both copies unreadable raises instead of returning an empty list, which a later
                // Save would write over the damaged file.
                throw new InvalidDataException("La base de revisiones está dañada y no fue posible recuperar su respaldo: " + file);
            }
        }

        private static List<ReviewRecord> LoadDocument(string file)
        {
            List<ReviewRecord> result = new List<ReviewRecord>();
            XDocument document = XDocument.Load(file);
            // Reads every Revision child of the root whatever the root is named; free text
            // (description, action, response, verification, notes) comes from child elements,
            // everything else from attributes.
            foreach (XElement r in document.Root.Elements("Revision"))
            {
                ReviewRecord record = new ReviewRecord
                {
                    ProjectReviewId = (string)r.Attribute("revisionProyectoId") ?? "",
                    ProjectName = (string)r.Attribute("proyecto") ?? "",
                    ProjectReviewName = (string)r.Attribute("revisionProyecto") ?? "",
                    ProjectReviewer = (string)r.Attribute("revisorProyecto") ?? "",
                    Id = (string)r.Attribute("id") ?? "",
                    Number = (string)r.Attribute("numero") ?? "",
                    Title = (string)r.Attribute("titulo") ?? "",
                    Description = (string)r.Element("Descripcion") ?? "",
                    Discipline = (string)r.Attribute("disciplina") ?? "",
                    ReviewType = (string)r.Attribute("tipo") ?? "",
                    Stage = (int?)r.Attribute("etapa") ?? 30,
                    Priority = (string)r.Attribute("prioridad") ?? "Media",
                    State = (string)r.Attribute("estado") ?? "Abierta",
                    CreatedBy = (string)r.Attribute("creador") ?? "",
                    Responsible = (string)r.Attribute("responsable") ?? "",
                    Created = Date((string)r.Attribute("creada")),
                    DueDate = NullableDate((string)r.Attribute("compromiso")),
                    ClosedDate = NullableDate((string)r.Attribute("cerrada")),
                    RequiredAction = (string)r.Element("Accion") ?? "",
                    Response = (string)r.Element("Respuesta") ?? "",
                    Verification = (string)r.Element("Verificacion") ?? "",
                    Notes = (string)r.Element("Notas") ?? "",
                    CapturePath = (string)r.Attribute("captura") ?? "",
                    SavedViewpointName = (string)r.Attribute("vista") ?? "",
                    SavedViewpointFolder = (string)r.Attribute("carpetaVista") ?? ""
                };

                XElement elements = r.Element("Elementos");
                if (elements != null)
                    foreach (XElement e in elements.Elements("Elemento"))
                    {
                        ReviewElement item = new ReviewElement
                        {
                            Id = (string)e.Attribute("id") ?? "",
                            Guid = (string)e.Attribute("guid") ?? "",
                            Tag = (string)e.Attribute("tag") ?? "",
                            Name = (string)e.Attribute("name") ?? "",
                            Type = (string)e.Attribute("tipo") ?? "",
                            Description = (string)e.Attribute("descripcion") ?? "",
                            SourceFile = (string)e.Attribute("origen") ?? "",
                            ModelPath = (string)e.Attribute("ruta") ?? ""
                        };
                        // Properties are keyed by "nombre"; a repeated name keeps the last value
                        // and a missing one uses the empty key.
                        foreach (XElement p in e.Elements("Propiedad"))
                            item.Properties[(string)p.Attribute("nombre") ?? ""] = p.Value ?? "";
                        record.Elements.Add(item);
                    }

                XElement history = r.Element("Historial");
                if (history != null)
                    foreach (XElement h in history.Elements("Cambio"))
                        record.History.Add(new ReviewHistoryEntry
                        {
                            Date = Date((string)h.Attribute("fecha")),
                            User = (string)h.Attribute("usuario") ?? "",
                            PreviousState = (string)h.Attribute("anterior") ?? "",
                            NewState = (string)h.Attribute("nuevo") ?? "",
                            Responsible = (string)h.Attribute("responsable") ?? "",
                            Changes = (string)h.Attribute("cambios") ?? "",
                            EvidencePath = (string)h.Attribute("evidencia") ?? "",
                            Comment = h.Value ?? ""
                        });

                result.Add(record);
            }
            return result;
        }

        /// <summary>
        /// Writes the whole list, replacing the file's previous contents; records missing from the
        /// list are dropped from disk.
        /// </summary>
        internal static void Save(IList<ReviewRecord> records)
        {
            lock (Sync)
            {
                string file = ProjectFile;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                XDocument document = new XDocument(new XDeclaration("1.0", "utf-8", null),
                    new XElement("SCRevisiones", new XAttribute("version", "1.0"), new XAttribute("proyecto", Path.GetFileNameWithoutExtension(file)), records.OrderBy(r => r.Number).Select(Node)));

                string temporary = file + ".tmp";
                // Writing to .tmp first means a failure during serialization leaves the current
                // file untouched.
                document.Save(temporary);
                if (File.Exists(file))
                {
                    // File.Replace swaps the new file in and keeps the old one as .bak; if it
                    // throws, the same result is built with copy, delete and move.
                    try { File.Replace(temporary, file, file + ".bak", true); }
                    catch { File.Copy(file, file + ".bak", true); File.Delete(file); File.Move(temporary, file); }
                }
                else File.Move(temporary, file);
            }
        }

        /// <summary>
        /// Mirror of LoadDocument: every attribute and element name here must match the reader's,
        /// and null strings are written as "".
        /// </summary>
        private static XElement Node(ReviewRecord r)
        {
            return new XElement("Revision",
                new XAttribute("revisionProyectoId", r.ProjectReviewId ?? ""), new XAttribute("proyecto", r.ProjectName ?? ""), new XAttribute("revisionProyecto", r.ProjectReviewName ?? ""), new XAttribute("revisorProyecto", r.ProjectReviewer ?? ""),
                new XAttribute("id", r.Id ?? ""), new XAttribute("numero", r.Number ?? ""), new XAttribute("titulo", r.Title ?? ""), new XAttribute("disciplina", r.Discipline ?? ""),
                new XAttribute("tipo", r.ReviewType ?? ""), new XAttribute("etapa", r.Stage), new XAttribute("prioridad", r.Priority ?? ""), new XAttribute("estado", r.State ?? ""),
                new XAttribute("creador", r.CreatedBy ?? ""), new XAttribute("responsable", r.Responsible ?? ""), new XAttribute("creada", Iso(r.Created)),
                new XAttribute("compromiso", r.DueDate.HasValue ? Iso(r.DueDate.Value) : ""), new XAttribute("cerrada", r.ClosedDate.HasValue ? Iso(r.ClosedDate.Value) : ""),
                new XAttribute("captura", r.CapturePath ?? ""), new XAttribute("vista", r.SavedViewpointName ?? ""), new XAttribute("carpetaVista", r.SavedViewpointFolder ?? ""),
                new XElement("Descripcion", r.Description ?? ""), new XElement("Accion", r.RequiredAction ?? ""), new XElement("Respuesta", r.Response ?? ""), new XElement("Verificacion", r.Verification ?? ""), new XElement("Notas", r.Notes ?? ""),
                new XElement("Elementos", r.Elements.Select(e => new XElement("Elemento",
                    new XAttribute("id", e.Id ?? ""), new XAttribute("guid", e.Guid ?? ""), new XAttribute("tag", e.Tag ?? ""), new XAttribute("name", e.Name ?? ""),
                    new XAttribute("tipo", e.Type ?? ""), new XAttribute("descripcion", e.Description ?? ""), new XAttribute("origen", e.SourceFile ?? ""), new XAttribute("ruta", e.ModelPath ?? ""),
                    e.Properties.Select(p => new XElement("Propiedad", new XAttribute("nombre", p.Key), p.Value ?? ""))))),
                new XElement("Historial", r.History.Select(h => new XElement("Cambio", new XAttribute("fecha", Iso(h.Date)), new XAttribute("usuario", h.User ?? ""), new XAttribute("anterior", h.PreviousState ?? ""), new XAttribute("nuevo", h.NewState ?? ""), new XAttribute("responsable", h.Responsible ?? ""), new XAttribute("cambios", h.Changes ?? ""), new XAttribute("evidencia", h.EvidencePath ?? ""), h.Comment ?? "")))
            );
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_' and trims; null, empty
        /// or all-whitespace input gives "Revision". Example on Windows: "A/B: C" becomes "A_B_ C".
        /// </summary>
        internal static string Safe(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            string safe = new string((value ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return safe.Length == 0 ? "Revision" : safe;
        }

        /// <summary>
        /// The "o" format keeps the DateTime kind and offset, which Date restores by parsing with
        /// RoundtripKind.
        /// </summary>
        private static string Iso(DateTime d) { return d.ToString("o", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null or unparseable text gives DateTime.MinValue rather than an exception.
        /// </summary>
        private static DateTime Date(string s) { DateTime value; return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) ? value : DateTime.MinValue; }
        /// <summary>
        /// Blank text gives null; any other text goes through Date, so unparseable text becomes
        /// MinValue, not null.
        /// </summary>
        private static DateTime? NullableDate(string s) { return string.IsNullOrWhiteSpace(s) ? null : Date(s); }
    }
}
