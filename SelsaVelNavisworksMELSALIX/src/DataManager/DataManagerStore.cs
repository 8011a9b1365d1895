using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;

namespace SelsaVel.Navisworks.MELSALIX.DataManager
{
    /// <summary>
    /// Data access of DataManagerWindow, kept apart from the window so it runs without WPF. Every
    /// call opens the project's database at the path DataManagerReport reads, binds its values as
    /// parameters and adds one ChangeLog row for each change.
    /// </summary>
    internal static class DataManagerStore
    {
        /// <summary>
        /// Opens the database, creates its tables and records the project in Projects.
        /// </summary>
        internal static SQLiteDatabase Open(Document doc, out string projectId)
        {
            projectId = DataManagerReport.ProjectId(doc);
            SQLiteDatabase db = new SQLiteDatabase(DataManagerReport.DatabasePath(doc));
            db.Initialize();
            db.Execute("INSERT INTO Projects(ProjectId,Name,ModelFile,UpdatedUtc) VALUES(?1,?2,?3,?4) ON CONFLICT(ProjectId) DO UPDATE SET Name=excluded.Name,ModelFile=excluded.ModelFile,UpdatedUtc=excluded.UpdatedUtc;",
                projectId, doc.Title ?? "", doc.FileName ?? "", Now());
            return db;
        }

        private static string Now() { return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); }

        private static void Log(SQLiteDatabase db, string projectId, string action, string details)
        {
            db.Execute("INSERT INTO ChangeLog(ProjectId,Action,Details,UserName,CreatedUtc) VALUES(?1,?2,?3,?4,?5);", projectId, action, details, Environment.UserName, Now());
        }

        /// <summary>
        /// Adds the current selection's items to Elements, with every category and property of
        /// each item in Properties. Fields are read as a review element reads them. Discipline is
        /// left to the import, and a blank description keeps the stored one.
        /// </summary>
        internal static int AddSelection(Document doc)
        {
            List<ModelItem> items = doc.CurrentSelection.SelectedItems.ToList();
            string projectId;
            using (SQLiteDatabase db = Open(doc, out projectId))
            {
                foreach (ModelItem item in items)
                {
                    Reviews.ReviewElement e = Reviews.ReviewCreationService.Element(item);
                    string id = e.Id, area, system, material;
                    e.Properties.TryGetValue("AREA", out area); e.Properties.TryGetValue("SYSTEM", out system); e.Properties.TryGetValue("MATERIAL", out material);
                    db.Execute("INSERT INTO Elements(ProjectId,ElementId,Discipline,Tag,Name,Description,Type,Area,SystemName,Material,SourceFile,ModelPath,UpdatedUtc) VALUES(?1,?2,'',?3,?4,?5,?6,?7,?8,?9,?10,?11,?12) " +
                        "ON CONFLICT(ProjectId,ElementId) DO UPDATE SET Tag=excluded.Tag,Name=excluded.Name,Description=CASE WHEN excluded.Description<>'' THEN excluded.Description ELSE Elements.Description END,Type=excluded.Type,Area=excluded.Area,SystemName=excluded.SystemName,Material=excluded.Material,SourceFile=excluded.SourceFile,ModelPath=excluded.ModelPath,UpdatedUtc=excluded.UpdatedUtc;",
                        projectId, id, e.Tag, e.Name, e.Description, e.Type, area ?? "", system ?? "", material ?? "", e.SourceFile, e.ModelPath, Now());
                    foreach (PropertyCategory category in item.PropertyCategories)
                        foreach (DataProperty property in category.Properties)
                        {
                            string value;
                            try { value = property.Value == null ? "" : property.Value.ToDisplayString(); } catch { value = ""; }
                            db.Execute("INSERT OR REPLACE INTO Properties(ProjectId,ElementId,Category,PropertyName,DisplayName,PropertyValue) VALUES(?1,?2,?3,?4,?5,?6);",
                                projectId, id, category.DisplayName ?? "", property.Name ?? "", property.DisplayName ?? "", value);
                        }
                }
                Log(db, projectId, "Agregar selección", items.Count + " elemento(s)");
            }
            return items.Count;
        }

        /// <summary>
        /// The custom columns in DisplayOrder, as the report orders them.
        /// </summary>
        internal static List<string> CustomColumns(Document doc)
        {
            string projectId;
            using (SQLiteDatabase db = Open(doc, out projectId))
                return db.Query("SELECT ColumnName FROM CustomColumns WHERE ProjectId=?1 ORDER BY DisplayOrder,ColumnName;", projectId).Select(x => x["ColumnName"]).ToList();
        }

        /// <summary>
        /// The project's elements with their custom values. ModelNode is the item of the same id
        /// in the document's models, or null when the model no longer holds it.
        /// </summary>
        internal static List<DataManagerRow> LoadRows(Document doc)
        {
            string projectId;
            List<DataManagerRow> rows = new List<DataManagerRow>();
            using (SQLiteDatabase db = Open(doc, out projectId))
            {
                Dictionary<string, DataManagerRow> byId = new Dictionary<string, DataManagerRow>(StringComparer.OrdinalIgnoreCase);
                foreach (Dictionary<string, string> r in db.Query("SELECT * FROM Elements WHERE ProjectId=?1 ORDER BY Discipline,Name;", projectId))
                {
                    DataManagerRow row = new DataManagerRow { ElementId = r["ElementId"], Discipline = r["Discipline"], Tag = r["Tag"], Name = r["Name"], Description = r["Description"], Type = r["Type"], Area = r["Area"], SystemName = r["SystemName"], Material = r["Material"], SourceFile = r["SourceFile"], ModelPath = r["ModelPath"] };
                    rows.Add(row); byId[row.ElementId] = row;
                }
                foreach (Dictionary<string, string> v in db.Query("SELECT ElementId,ColumnName,PropertyValue FROM CustomValues WHERE ProjectId=?1;", projectId))
                {
                    DataManagerRow row;
                    if (byId.TryGetValue(v["ElementId"], out row)) row[v["ColumnName"]] = v["PropertyValue"];
                }
                foreach (ModelItem root in doc.Models.RootItems)
                    foreach (ModelItem item in root.DescendantsAndSelf)
                    {
                        DataManagerRow row;
                        if (byId.TryGetValue(ModelData.Id(item), out row) && row.ModelNode == null) row.ModelNode = item;
                    }
            }
            return rows;
        }

        /// <summary>
        /// Makes the rows' model items the document's selection; rows without an item are skipped.
        /// </summary>
        internal static int SelectInModel(Document doc, IEnumerable<DataManagerRow> rows)
        {
            ModelItemCollection items = new ModelItemCollection();
            foreach (DataManagerRow row in rows) if (row.ModelNode != null) items.Add(row.ModelNode);
            doc.CurrentSelection.CopyFrom(items);
            return items.Count;
        }

        /// <summary>
        /// A column's value in a row: a base column by its Spanish label, else the custom value.
        /// </summary>
        internal static string Value(DataManagerRow row, string column)
        {
            switch (column)
            {
                case "Disciplina": return row.Discipline ?? "";
                case "TAG": return row.Tag ?? "";
                case "NAME": return row.Name ?? "";
                case "Descripción": return row.Description ?? "";
                case "Tipo": return row.Type ?? "";
                case "Área": return row.Area ?? "";
                case "Sistema": return row.SystemName ?? "";
                case "Material": return row.Material ?? "";
                case "Archivo origen": return row.SourceFile ?? "";
                default: return row[column];
            }
        }

        /// <summary>
        /// Adds the column after the last one when the project does not have it yet.
        /// </summary>
        internal static void AddCustomColumn(Document doc, string name)
        {
            string projectId, column;
            using (SQLiteDatabase db = Open(doc, out projectId)) if (EnsureColumn(db, projectId, name, out column)) Log(db, projectId, "Agregar columna", name);
        }

        /// <summary>
        /// A name that differs only in case from an existing custom column is that column: column
        /// is its stored spelling. Returns true when the column was added.
        /// </summary>
        private static bool EnsureColumn(SQLiteDatabase db, string projectId, string name, out string column)
        {
            column = db.Query("SELECT ColumnName FROM CustomColumns WHERE ProjectId=?1;", projectId).Select(x => x["ColumnName"]).FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
            if (column != null) return false;
            column = name;
            db.Execute("INSERT INTO CustomColumns(ProjectId,ColumnName,DisplayOrder) VALUES(?1,?2,(SELECT COALESCE(MAX(DisplayOrder),0)+1 FROM CustomColumns WHERE ProjectId=?1));", projectId, name);
            return true;
        }

        private static void PutValue(SQLiteDatabase db, string projectId, string elementId, string column, string value)
        {
            db.Execute("INSERT OR REPLACE INTO CustomValues(ProjectId,ElementId,ColumnName,PropertyValue,UpdatedUtc,UserName) VALUES(?1,?2,?3,?4,?5,?6);", projectId, elementId, column, value ?? "", Now(), Environment.UserName);
        }

        /// <summary>
        /// A value edited in the grid, stored with the time and the user.
        /// </summary>
        internal static void SetCustomValue(Document doc, string elementId, string column, string value)
        {
            string projectId;
            using (SQLiteDatabase db = Open(doc, out projectId))
            {
                EnsureColumn(db, projectId, column, out column);
                PutValue(db, projectId, elementId, column, value);
                Log(db, projectId, "Editar valor", elementId + " · " + column + " = " + value);
            }
        }

        /// <summary>
        /// Imports a spreadsheet. Each row finds its element by "TAG / NAME" (or "NAME") against
        /// the element's Tag or Name, ignoring case; the element takes a non-blank Disciplina and
        /// Descripción, and every other header with a value becomes a custom column holding it.
        /// Returns the rows that found an element and those that did not.
        /// </summary>
        internal static int[] Import(Document doc, string file)
        {
            List<Dictionary<string, string>> table = ExcelTableReader.Read(file);
            int found = 0, missing = 0;
            string projectId;
            using (SQLiteDatabase db = Open(doc, out projectId))
            {
                List<Dictionary<string, string>> elements = db.Query("SELECT ElementId,Tag,Name FROM Elements WHERE ProjectId=?1;", projectId);
                foreach (Dictionary<string, string> row in table)
                {
                    string key;
                    if (!row.TryGetValue("TAG / NAME", out key) || string.IsNullOrWhiteSpace(key)) row.TryGetValue("NAME", out key);
                    key = (key ?? "").Trim();
                    Dictionary<string, string> element = key.Length == 0 ? null : elements.FirstOrDefault(e => string.Equals(e["Tag"], key, StringComparison.OrdinalIgnoreCase) || string.Equals(e["Name"], key, StringComparison.OrdinalIgnoreCase));
                    if (element == null) { missing++; continue; }
                    found++;
                    string id = element["ElementId"], discipline, description;
                    if (row.TryGetValue("Disciplina", out discipline) && !string.IsNullOrWhiteSpace(discipline)) db.Execute("UPDATE Elements SET Discipline=?3,UpdatedUtc=?4 WHERE ProjectId=?1 AND ElementId=?2;", projectId, id, discipline, Now());
                    if (row.TryGetValue("Descripción", out description) && !string.IsNullOrWhiteSpace(description)) db.Execute("UPDATE Elements SET Description=?3,UpdatedUtc=?4 WHERE ProjectId=?1 AND ElementId=?2;", projectId, id, description, Now());
                    foreach (KeyValuePair<string, string> cell in row)
                    {
                        if (new[] { "TAG / NAME", "NAME", "Disciplina", "Descripción" }.Contains(cell.Key, StringComparer.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(cell.Value)) continue;
                        string column;
                        EnsureColumn(db, projectId, cell.Key, out column);
                        PutValue(db, projectId, id, column, cell.Value);
                    }
                }
                Log(db, projectId, "Importar tabla", Path.GetFileName(file) + " · " + found + " encontrados, " + missing + " sin elemento");
            }
            return new[] { found, missing };
        }

        /// <summary>
        /// Applies a datasheet to the element whose Tag equals its Tag, else to the selected row.
        /// A non-blank description replaces the element's; each value goes to the custom column of
        /// its name. Returns the element's id, or null when there is none.
        /// </summary>
        internal static string ApplyDatasheet(Document doc, DwgDatasheetResult sheet, DataManagerRow selected)
        {
            string projectId;
            using (SQLiteDatabase db = Open(doc, out projectId))
            {
                Dictionary<string, string> element = string.IsNullOrWhiteSpace(sheet.Tag) ? null : db.Query("SELECT ElementId FROM Elements WHERE ProjectId=?1 AND Tag=?2 COLLATE NOCASE;", projectId, sheet.Tag).FirstOrDefault();
                string id = element != null ? element["ElementId"] : (selected == null ? null : selected.ElementId);
                if (id == null) return null;
                if (!string.IsNullOrWhiteSpace(sheet.Description)) db.Execute("UPDATE Elements SET Description=?3,UpdatedUtc=?4 WHERE ProjectId=?1 AND ElementId=?2;", projectId, id, sheet.Description, Now());
                foreach (KeyValuePair<string, string> value in sheet.Values) { string column; EnsureColumn(db, projectId, value.Key, out column); PutValue(db, projectId, id, column, value.Value); }
                Log(db, projectId, "Leer hoja de datos DWG", id + " · " + sheet.ValueCount + " valor(es)");
                return id;
            }
        }

        internal static HashSet<string> HiddenColumns(Document doc)
        {
            string projectId;
            using (SQLiteDatabase db = Open(doc, out projectId))
                return new HashSet<string>(db.Query("SELECT ColumnName FROM HiddenColumns WHERE ProjectId=?1;", projectId).Select(x => x["ColumnName"]), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hides or shows a base column by its Spanish label.
        /// </summary>
        internal static void SetColumnHidden(Document doc, string label, bool hidden)
        {
            string projectId;
            using (SQLiteDatabase db = Open(doc, out projectId))
            {
                if (hidden) db.Execute("INSERT OR IGNORE INTO HiddenColumns(ProjectId,ColumnName) VALUES(?1,?2);", projectId, label);
                else db.Execute("DELETE FROM HiddenColumns WHERE ProjectId=?1 AND ColumnName=?2;", projectId, label);
                Log(db, projectId, hidden ? "Ocultar columna" : "Mostrar columna", label);
            }
        }

        /// <summary>
        /// The column's distinct values as filter options, all checked; blanks become one "" option.
        /// </summary>
        internal static List<FilterValueOption> FilterOptions(IEnumerable<DataManagerRow> rows, string column)
        {
            return rows.Select(r => (Value(r, column) ?? "").Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).Select(x => new FilterValueOption { Value = x, Selected = true }).ToList();
        }

        /// <summary>
        /// A row passes when its value in the column is among the checked options.
        /// </summary>
        internal static bool Passes(DataManagerRow row, string column, IEnumerable<FilterValueOption> options)
        {
            string value = (Value(row, column) ?? "").Trim();
            return options.Any(o => o.Selected && string.Equals(o.Value ?? "", value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Links a file to an element under a new LinkId, named after the file.
        /// </summary>
        internal static string AddLink(Document doc, string elementId, string file)
        {
            string projectId, linkId = Guid.NewGuid().ToString("D");
            using (SQLiteDatabase db = Open(doc, out projectId))
            {
                db.Execute("INSERT INTO Links(ProjectId,LinkId,ElementId,Name,FilePath,CreatedUtc) VALUES(?1,?2,?3,?4,?5,?6);", projectId, linkId, elementId, Path.GetFileName(file), file, Now());
                Log(db, projectId, "Vincular archivo", elementId + " · " + file);
            }
            return linkId;
        }

        /// <summary>
        /// The project's links; ElementName is the TagOrName of the element's row, or "" without one.
        /// </summary>
        internal static List<DataLinkRow> Links(Document doc, IEnumerable<DataManagerRow> rows)
        {
            string projectId;
            using (SQLiteDatabase db = Open(doc, out projectId))
                return db.Query("SELECT LinkId,ElementId,Name,FilePath FROM Links WHERE ProjectId=?1 ORDER BY CreatedUtc;", projectId)
                    .Select(x => new DataLinkRow { LinkId = x["LinkId"], ElementId = x["ElementId"], ElementName = rows.Where(r => r.ElementId == x["ElementId"]).Select(r => r.TagOrName).FirstOrDefault() ?? "", Name = x["Name"], FilePath = x["FilePath"] }).ToList();
        }

        internal static void RemoveLink(Document doc, string linkId)
        {
            string projectId;
            using (SQLiteDatabase db = Open(doc, out projectId)) { db.Execute("DELETE FROM Links WHERE ProjectId=?1 AND LinkId=?2;", projectId, linkId); Log(db, projectId, "Quitar vínculo", linkId); }
        }

        /// <summary>
        /// Adds a status definition after the last one; the colour is kept as #RRGGBB.
        /// </summary>
        internal static string AddStatus(Document doc, string name, string text, System.Drawing.Color color)
        {
            string projectId, statusId = Guid.NewGuid().ToString("D");
            using (SQLiteDatabase db = Open(doc, out projectId))
            {
                db.Execute("INSERT INTO StatusDefinitions(ProjectId,StatusId,Name,StatusText,ColorHex,DisplayOrder) VALUES(?1,?2,?3,?4,?5,(SELECT COALESCE(MAX(DisplayOrder),0)+1 FROM StatusDefinitions WHERE ProjectId=?1));",
                    projectId, statusId, name, text, "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2"));
                Log(db, projectId, "Agregar estado", name);
            }
            return statusId;
        }

        internal static List<DataStatusRow> Statuses(Document doc)
        {
            string projectId;
            using (SQLiteDatabase db = Open(doc, out projectId))
                return db.Query("SELECT StatusId,Name,StatusText,ColorHex FROM StatusDefinitions WHERE ProjectId=?1 ORDER BY DisplayOrder;", projectId)
                    .Select(x => new DataStatusRow { StatusId = x["StatusId"], Name = x["Name"], StatusText = x["StatusText"], ColorHex = x["ColorHex"] }).ToList();
        }

        internal static void RemoveStatus(Document doc, string statusId)
        {
            string projectId;
            using (SQLiteDatabase db = Open(doc, out projectId)) { db.Execute("DELETE FROM StatusDefinitions WHERE ProjectId=?1 AND StatusId=?2;", projectId, statusId); Log(db, projectId, "Quitar estado", statusId); }
        }

        /// <summary>
        /// The status's Name becomes the rows' "Estado" value, and their model items take its colour.
        /// </summary>
        internal static void ApplyStatus(Document doc, IList<DataManagerRow> rows, DataStatusRow status)
        {
            string projectId;
            using (SQLiteDatabase db = Open(doc, out projectId))
            {
                string column;
                EnsureColumn(db, projectId, "Estado", out column);
                foreach (DataManagerRow row in rows) { PutValue(db, projectId, row.ElementId, column, status.Name); row["Estado"] = status.Name; }
                Log(db, projectId, "Aplicar estado", status.Name + " · " + rows.Count + " elemento(s)");
            }
            System.Drawing.Color c = System.Drawing.ColorTranslator.FromHtml(status.ColorHex);
            List<ModelItem> items = rows.Where(r => r.ModelNode != null).Select(r => r.ModelNode).ToList();
            if (items.Count > 0) doc.Models.OverridePermanentColor(items, new Autodesk.Navisworks.Api.Color(c.R / 255.0, c.G / 255.0, c.B / 255.0));
        }
    }
}
