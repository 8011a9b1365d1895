/*
 * Reads a DWG datasheet through Navisworks and turns its text into named field values. An
 * offscreen DocumentControl opens the drawing, and every TEXT, MTEXT or ATTRIB item with non-blank
 * text is copied out as its cleaned text plus the centre of its bounding box. Each field is found
 * by matching a label text exactly and taking the nearest text to its right on the same row. Row
 * matching uses a tolerance derived from the spacing between distinct Y positions. Labels are
 * tried in the order given, and fields whose value comes out blank are left out of Values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Controls;

namespace SelsaVel.Navisworks.MELSALIX.DataManager {
    internal static class DwgDatasheetReader {
        /// <summary>
        /// One text entity, placed at the centre of its bounding box in model coordinates.
        /// </summary>
        private sealed class DwgText {
            internal string Text;
            internal double X;
            internal double Y;
        }

        internal static DwgDatasheetResult Read(string file) {
            if (!File.Exists(file)) throw new FileNotFoundException("No se encontró el DWG.", file);
            var items = new List<DwgText>();
            using (var control = new DocumentControl()) {
                // Everything needed is copied into items inside this using block, because the
                // document goes away with the control.
                if (!control.Document.TryOpenFile(file)) throw new InvalidOperationException("Navisworks no pudo abrir la hoja de datos DWG.");
                foreach (Model model in control.Document.Models) {
                    foreach (ModelItem item in model.RootItem.DescendantsAndSelf) {
                        string type = Property(item, "Internal Type");
                        if (!string.Equals(type, "TEXT", StringComparison.OrdinalIgnoreCase) && !string.Equals(type, "MTEXT", StringComparison.OrdinalIgnoreCase) && !string.Equals(type, "ATTRIB", StringComparison.OrdinalIgnoreCase)) continue;
                        // Takes the first non-blank of the Text, Contents and Value properties,
                        // then strips formatting codes.
                        string valueText = Clean(First(Property(item, "Text"), Property(item, "Contents"), Property(item, "Value")));
                        if (string.IsNullOrWhiteSpace(valueText)) continue;
                        var center = item.BoundingBox().Center;
                        items.Add(new DwgText { Text = valueText, X = center.X, Y = center.Y });
                    }
                }
            }
            if (items.Count == 0) throw new InvalidOperationException("El DWG no contiene objetos TEXT, MTEXT o atributos que Navisworks pueda leer.");
            var result = new DwgDatasheetResult();
            // Texts are searched in collection order, and the file name is used only when no text
            // looks like a tag.
            result.Tag = FindTag(items.Select(x=>x.Text), Path.GetFileNameWithoutExtension(file));
            result.Description = Right(items, "Vessel description", "Equipment description", "Description", "Descripción");
            Put(result, "Tipo de equipo", Right(items, "Vessel type", "Equipment type", "Type", "Tipo de equipo"));
            Put(result, "Cliente", Right(items, "Client", "Cliente"));
            // Used only when no labelled drawing number is found, for example a lone "1234-567".
            string documentNumber = items.Select(x=>x.Text).FirstOrDefault(x=>Regex.IsMatch(x, @"^\d{4}-\d{3}$"));
            Put(result, "Documento", First(Right(items, "Drawing No.", "Drawing number", "Document", "Documento"), documentNumber));
            Put(result, "Capacidad nominal (m³)", Right(items, "Nominal capacity", "Capacity", "Capacidad nominal"));
            Put(result, "Diámetro shell (mm)", Right(items, "Shell diameter", "Diameter", "Diámetro shell"));
            Put(result, "Longitud shell (mm)", Right(items, "Shell length", "Length", "Longitud shell"));
            // Up to three cells right of each label: the first is the pressure and the rest are
            // read as temperatures.
            var operating = Row(items, "Operating", 3); var design = Row(items, "Design", 3);
            Put(result, "Presión operación", operating.ElementAtOrDefault(0));
            Put(result, "Presión diseño (mbarg)", design.ElementAtOrDefault(0));
            PutTemperatures(result, operating.Skip(1), "Temp. operación mín. (°C)", "Temp. operación máx. (°C)");
            // With no maximum name, design keeps only the first number found.
            PutTemperatures(result, design.Skip(1), "Temp. diseño (°C)", null);
            // Labels must match a whole text, so "Shell" does not pick up a "Shell diameter"
            // label.
            Put(result, "Material shell", Right(items, "Shell")); Put(result, "Material heads", Right(items, "Heads")); Put(result, "Material liner", Right(items, "Liner"));
            Put(result, "Material coil", Right(items, "Coil"));
            Put(result, "Corrosión shell (mm)", Right(items, "Shell corrosion allowance", "Corrosion shell"));
            Put(result, "Corrosión heads (mm)", Right(items, "Heads corrosion allowance", "Corrosion heads"));
            Put(result, "Contenido / Servicio", Right(items, "Contents", "Service", "Contenido"));
            Put(result, "Aislamiento", Right(items, "Insulation", "Aislamiento"));
            Put(result, "Espesor aislamiento (mm)", Right(items, "Insulation thickness", "Espesor aislamiento"));
            Put(result, "Tipo de soporte", Right(items, "Support type", "Type of support", "Tipo de soporte"));
            Put(result, "Lifting lugs", Right(items, "Lifting lugs"));
            Put(result, "Earthing lugs", Right(items, "Earthing lugs"));
            Put(result, "Acabado", Right(items, "Finish", "Acabado"));
            Put(result, "Prueba", Right(items, "Test", "Testing", "Prueba"));
            Put(result, "Inspección", Right(items, "Inspection", "Inspección"));
            Put(result, "Observaciones", Right(items, "Notes", "Remarks", "Observations", "Observaciones"));
            return result;
        }
        /// <summary>
        /// Joins the non-blank cells and pulls out signed numbers. Cells "-10" and "60" give
        /// minimum -10 and maximum 60, and one cell "5/45" gives 5 and 45.
        /// </summary>
        private static void PutTemperatures(DwgDatasheetResult result, IEnumerable<string> source, string minimum, string maximum) {
            var clean = source.Where(x=>!string.IsNullOrWhiteSpace(x)).ToList(); if(clean.Count==0)return;
            var matches = Regex.Matches(string.Join(" ",clean),@"-?\d+(?:[\.,]\d+)?");
            if(matches.Count>0)Put(result,minimum,matches[0].Value); if(maximum!=null&&matches.Count>1)Put(result,maximum,matches[1].Value);
        }
        /// <summary>
        /// Blank values are skipped, so an earlier entry is kept, while a non-blank value
        /// overwrites an existing key.
        /// </summary>
        private static void Put(DwgDatasheetResult result, string name, string value) { value = Clean(value); if (!string.IsNullOrWhiteSpace(value)) result.Values[name] = value; }
        private static string FindTag(IEnumerable<string> values, string fileName) {
            foreach (string value in values.Concat(new[] { fileName })) {
                // Matches 1–4 letters, an optional '-' or '/', then 3–6 digits, not touching other
                // letters or digits, ignoring case. "tk/1203" becomes "TK1203", while "V-101"
                // keeps its hyphen.
                var m = Regex.Match(value ?? "", @"(?<![A-Z0-9])([A-Z]{1,4}[-/]?\d{3,6})(?![A-Z0-9])", RegexOptions.IgnoreCase); if (m.Success) return m.Groups[1].Value.Replace("/", "").ToUpperInvariant();
            }
            return "";
        }
        /// <summary>
        /// For each label in turn, only the first text equal to it is the anchor. If the label is
        /// missing, or nothing lies to its right on the row, the next label is tried, and "" is
        /// returned when none works.
        /// </summary>
        private static string Right(IEnumerable<DwgText> items, params string[] labels) {
            foreach (var label in labels) {
                var anchor = items.FirstOrDefault(x=>EqualLabel(x.Text,label));
                if (anchor == null) continue;
                // Recomputed from all items for each label that has an anchor.
                double tolerance = RowTolerance(items);
                string pair = items.Where(x=>x.X>anchor.X&&Math.Abs(x.Y-anchor.Y)<tolerance).OrderBy(x=>x.X).Select(x=>x.Text).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(pair)) return pair;
            }
            return "";
        }
        /// <summary>
        /// Trims spaces and any leading or trailing colons, so "Client:" matches "Client".
        /// </summary>
        private static bool EqualLabel(string value, string label) { return string.Equals((value ?? "").Trim().Trim(':'), label, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Same row search as Right, but keeps up to maximum cells ordered left to right, and
        /// returns an empty list when the label is absent.
        /// </summary>
        private static List<string> Row(IEnumerable<DwgText> items, string label, int maximum) {
            var anchor = items.FirstOrDefault(x => EqualLabel(x.Text, label));
            if (anchor == null) return new List<string>();
            double tolerance = RowTolerance(items);
            return items.Where(x=>x.X>anchor.X&&Math.Abs(x.Y-anchor.Y)<tolerance)
                .OrderBy(x=>x.X).Select(x=>x.Text).Take(maximum).ToList();
        }
        /// <summary>
        /// Takes the median gap between sorted distinct Y values, using the upper middle one for an
        /// even count. Gaps up to 1e-05 are ignored, and the result is 40% of the median but at
        /// least 0.0005. Gaps 0.01, 0.01 and 0.02 give 0.004, and fewer than two rows give 0.003.
        /// </summary>
        private static double RowTolerance(IEnumerable<DwgText> items) {
            var rows = items.Select(x=>x.Y).Distinct().OrderBy(x=>x).ToList();
            var gaps = new List<double>();
            for (int i = 1; i < rows.Count; i++) { double gap = rows[i]-rows[i-1]; if (gap > 1e-05) gaps.Add(gap); }
            return gaps.Count == 0 ? 0.003 : Math.Max(0.0005, gaps.OrderBy(x=>x).ElementAt(gaps.Count/2) * 0.4);
        }
        private static string Property(ModelItem item, string name) {
            // The display name or internal name may match, ignoring case, and the first match
            // wins.
            foreach (PropertyCategory pc in item.PropertyCategories) foreach (DataProperty p in pc.Properties)
                if (string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) {
                    // A value that cannot be shown as a string counts as empty rather than
                    // stopping the read.
                    try { return p.Value == null ? "" : p.Value.ToDisplayString(); } catch { return ""; }
                }
            return "";
        }
        /// <summary>
        /// Returns "" when every value is null or blank.
        /// </summary>
        private static string First(params string[] values) { return values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? ""; }
        /// <summary>
        /// Removes backslash codes ending in ';' such as "\A1;", turns "%%%" into "%", and trims.
        /// </summary>
        private static string Clean(string value) { return Regex.Replace(value ?? "", @"\\[A-Za-z0-9]+;", "").Replace("%%%", "%").Trim(); }
    }
}
