/*
 * Adds a Navisworks add-in that records construction progress per discipline. A dialog lets the
 * user pick a progress level for the selected model items, which are mapped to the items that get
 * records, recolored, given a user-defined property tab and saved with a growing change history.
 * Other actions read the saved records back: they select and zoom to registered items, reapply
 * colors and tabs, list the history in a grid, or write a standalone HTML dashboard. Records are
 * matched to model items by the string from ModelData.Id, so Visualize and Refresh walk the whole
 * model tree and look each item up by that key. Colors are looked up by indexing on the progress
 * level, so each level used must have a color entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Net;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using Color = System.Drawing.Color;

namespace SelsaVel.Navisworks.MELSALIX
{
    /// <summary>
    /// Opens the progress window for the discipline named by the first parameter, Equipos when
    /// there is none or it names none. The licence check comes first, as for the ribbon commands.
    /// </summary>
    [Plugin("SelsaVel.MELSALIX.Progress", "SAL", DisplayName = "PrisaVia-X BIM · Avance")]
    [AddInPlugin(AddInLocation.AddIn)]
    public sealed class ModulePlugin : AddInPlugin
    {
        /// <summary>
        /// Returns 0 on every path, including when the licence check fails. The window is modal, so
        /// the call blocks until it closes.
        /// </summary>
        public override int Execute(params string[] parameters)
        {
            if (!ReviewsDemoLicense.EnsureActive()) return 0;
            Discipline d;
            // Enum.TryParse also accepts numeric text, so a parameter such as "99" parses to an
            // undefined value; IsDefined rejects it and the default applies. Matching ignores
            // case, so "equipos" is accepted.
            if (parameters == null || parameters.Length == 0 || !Enum.TryParse(parameters[0], true, out d) || !Enum.IsDefined(typeof(Discipline), d)) d = Discipline.Equipos;
            using (ModuleForm f = new ModuleForm(d)) f.ShowDialog();
            return 0;
        }
    }

    /// <summary>
    /// Modal dialog for one discipline: a row of level buttons assigns progress to the current
    /// selection, and the lower buttons hand off to ModuleActions or edit the discipline's colors.
    /// </summary>
    internal sealed class ModuleForm : Form
    {
        private readonly Discipline discipline;
        /// <summary>
        /// Its text is rebuilt only by UpdateSelection, which runs when the form opens and after an
        /// assignment, not when the selection changes while the dialog is open.
        /// </summary>
        private readonly Label selection = new Label();

        internal ModuleForm(Discipline d)
        {
            discipline = d;
            Text = ModuleInfo.Title(d);
            Width = 730;
            Height = 330;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(239, 245, 249);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(11, 53, 88) };
            header.Controls.Add(new Label { Left = 22, Top = 13, Width = 650, Height = 30, Text = ModuleInfo.Title(d), Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.White });
            header.Controls.Add(new Label { Left = 24, Top = 44, Width = 650, Text = "PrisaVia-X · Ingeniería Digital Industrial · PrisaVia-X BIM", ForeColor = Color.FromArgb(160, 220, 236) });
            Controls.Add(header);

            selection.SetBounds(22, 84, 665, 25);
            selection.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            Controls.Add(selection);
            UpdateSelection();

            // One button per progress level, placed 132 pixels apart: the fifth button (i = 4)
            // sits at Left 550 and ends at 666, inside the 730-wide form. Each button is painted
            // with the level's saved color, so a level missing from the color map throws here.
            for (int i = 0; i < ProgressStore.Levels.Length; i++)
            {
                // Copying the level into p inside the loop gives each click handler its own value;
                // a handler capturing i would see the value left after the loop.
                int p = ProgressStore.Levels[i];
                Button b = new Button { Left = 22 + i * 132, Top = 118, Width = 116, Height = 48, Text = p + " %", Font = new Font("Segoe UI", 10, FontStyle.Bold), BackColor = ProgressStore.LoadColors(d)[p] };
                b.Click += (s, e) => Assign(p);
                Controls.Add(b);
            }

            // Action buttons fill one row at Top 188 with 162-pixel spacing, and a second row at
            // 240 holds export and close.
            Add(22, 188, 150, "Visualizar avance", () => Visualize());
            Add(184, 188, 150, "Consultar historial", () => History());
            Add(346, 188, 150, "Actualizar colores", () => RefreshModule());
            Add(508, 188, 150, "Configurar colores", () => Configure());
            Add(184, 240, 200, "Exportar dashboard", () => Report());
            Add(396, 240, 200, "Cerrar", () => Close());
        }

        /// <summary>
        /// Creates a 38-pixel-high button that calls the given action when clicked; the caller
        /// supplies the position and width.
        /// </summary>
        private void Add(int x, int y, int w, string text, Action action)
        {
            Button b = new Button { Left = x, Top = y, Width = w, Height = 38, Text = text };
            b.Click += (s, e) => action();
            Controls.Add(b);
        }

        private void UpdateSelection()
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Without an active document the count shows 0 instead of failing.
            int count = doc == null ? 0 : doc.CurrentSelection.SelectedItems.Count;
            selection.Text = "Elementos seleccionados: " + count + " · Seleccione uno o varios " + ModuleInfo.Singular(discipline) + "(s) en el modelo.";
        }

        /// <summary>
        /// Asks for notes first, and cancelling the notes dialog leaves the model and the stored
        /// records untouched. The assignment result isn't checked because the label is refreshed
        /// regardless.
        /// </summary>
        private void Assign(int progress)
        {
            using (NotesForm f = new NotesForm(ModuleInfo.Title(discipline), ""))
            {
                if (f.ShowDialog() != DialogResult.OK) return;
                ProgressAssignment.Assign(discipline, progress, f.Notes);
                UpdateSelection();
            }
        }

        /// <summary>
        /// Converts the stored 0–255 channels to the 0–1 range the Navisworks color takes, for
        /// example R 255 gives 1.0 and 128 gives about 0.502. The result is set as a permanent
        /// override on the given items.
        /// </summary>
        private void ApplyColor(Document doc, IEnumerable<ModelItem> items, int progress)
        {
            Color c = ProgressStore.LoadColors(discipline)[progress];
            doc.Models.OverridePermanentColor(items, new Autodesk.Navisworks.Api.Color(c.R / 255.0, c.G / 255.0, c.B / 255.0));
        }

        /// <summary>
        /// Opens the color editor on the discipline's current map and saves only when the user
        /// confirms with OK.
        /// </summary>
        private void Configure()
        {
            Dictionary<int, Color> current = ProgressStore.LoadColors(discipline);
            using (ColorsForm f = new ColorsForm(discipline, current))
                if (f.ShowDialog() == DialogResult.OK)
                {
                    ProgressStore.SaveColors(discipline, f.Colors);
                    MessageBox.Show("Colores guardados.", ModuleInfo.Title(discipline));
                }
        }

        /// <summary>
        /// These wrappers pass only the discipline; ModuleActions loads the stored records itself,
        /// so the form holds no record state.
        /// </summary>
        private void Visualize()
        {
            ModuleActions.Visualize(discipline);
        }

        private void History()
        {
            ModuleActions.ShowHistory(discipline);
        }

        private void RefreshModule()
        {
            ModuleActions.Refresh(discipline);
        }

        private void Report()
        {
            ModuleActions.Export(discipline);
        }
    }

    /// <summary>
    /// Replaces the discipline's user-defined property tab on a model item with one built from a
    /// progress record, working through the COM API bridge.
    /// </summary>
    internal static class PropertiesWriter
    {
        internal static void Write(ModelItem item, Discipline d, ProgressRecord r)
        {
            // The .NET model item is converted to a COM path because user-defined tabs are edited
            // through the COM property node.
            InwOpState10 state = ComApiBridge.State;
            InwOaPath path = ComApiBridge.ToInwOaPath(item);
            InwGUIPropertyNode2 node = (InwGUIPropertyNode2)state.GetGUIPropertyNode(path, true);
            // Tabs are matched by this title, so a tab written under a different title is not
            // removed.
            string category = ModuleInfo.Title(d);
            int removeIndex = 0;
            // Only user-defined tabs advance removeIndex, so it is a position among user-defined
            // tabs, counted from 1, not among all attributes. Only the first tab whose name
            // matches the module title is removed; SetUserDefined below adds the new one.
            foreach (InwGUIAttribute attribute in node.GUIAttributes())
            {
                InwGUIAttribute2 attr2 = attribute as InwGUIAttribute2;
                if (attr2 != null && attr2.UserDefined)
                {
                    removeIndex++;
                    if (string.Equals(attr2.ClassUserName, category, StringComparison.OrdinalIgnoreCase))
                    {
                        node.RemoveUserDefined(removeIndex);
                        break;
                    }
                }
            }

            // Properties are collected in a COM vector first; each Add call pairs a display name
            // with an internal name.
            InwOaPropertyVec vec = (InwOaPropertyVec)state.ObjectFactory(nwEObjectType.eObjectType_nwOaPropertyVec, null, null);
            Add(state, vec, "Porcentaje de avance", "Progress", r.Progress + " %");
            // State comes from the percentage: 100 or more gives Terminado, 1 to 99 gives En
            // proceso, and 0 or below gives No iniciado. For example, 50 gives En proceso.
            Add(state, vec, "Estado", "State", r.Progress >= 100 ? "Terminado" : (r.Progress > 0 ? "En proceso" : "No iniciado"));
            Add(state, vec, "TAG", "Tag", r.Tag);
            Add(state, vec, "NAME", "Name", r.Name);
            Add(state, vec, "Fecha de actualización", "Updated", r.Updated.ToString("yyyy-MM-dd HH:mm:ss"));
            Add(state, vec, "Usuario", "User", r.User);
            Add(state, vec, "Observaciones", "Notes", r.Notes);
            // The count is passed as an integer rather than text, so this property keeps a numeric
            // value.
            Add(state, vec, "Número de actualizaciones", "Count", r.History.Count);
            Add(state, vec, "ID PrisaVia-X BIM", "Id", r.Id);
            // Summarises at most the 15 newest changes, one per line as date, percent and user.
            // Notes are appended only when they are not blank.
            string summary = string.Join(Environment.NewLine, r.History.OrderByDescending(x => x.Updated).Take(15).Select(x => x.Updated.ToString("yyyy-MM-dd HH:mm") + " | " + x.Progress + " % | " + x.User + (string.IsNullOrWhiteSpace(x.Notes) ? "" : " | " + x.Notes)));
            Add(state, vec, "Historial resumido", "History", summary);
            // Each technical value gets an internal name prefixed with Tech_ and with spaces
            // turned into underscores, so the key "Peso total" becomes Tech_Peso_total. The
            // display name keeps the original key.
            foreach (KeyValuePair<string, string> t in r.Technical) Add(state, vec, t.Key, "Tech_" + t.Key.Replace(" ", "_"), t.Value);
            // Index 0 adds a new user-defined tab, so the item's other tabs are kept.
            node.SetUserDefined(0, category, "SelsaVel.MELSALIX." + d, vec);
        }

        /// <summary>
        /// Creates one COM property and appends it to the vector; a null value is stored as an
        /// empty string, so every property has a value.
        /// </summary>
        private static void Add(InwOpState10 s, InwOaPropertyVec v, string display, string name, object value)
        {
            InwOaProperty p = (InwOaProperty)s.ObjectFactory(nwEObjectType.eObjectType_nwOaProperty, null, null);
            p.name = name;
            p.UserName = display;
            p.value = value ?? "";
            v.Properties().Add(p);
        }
    }

    /// <summary>
    /// Applies a progress level to model items. It resolves which items get records, recolors them,
    /// rebuilds each record with its history, writes the property tab, and saves the discipline's
    /// map once at the end.
    /// </summary>
    internal static class ProgressAssignment
    {
        internal static bool Assign(Discipline discipline, int progress, string notes)
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.Models.Count == 0) { MessageBox.Show("No hay un modelo abierto.", "PrisaVia-X BIM"); return false; }
            // The selection is copied into a separate collection, so the work runs on its own
            // collection rather than on the live selection object.
            ModelItemCollection selected = new ModelItemCollection();
            selected.CopyFrom(doc.CurrentSelection.SelectedItems);
            return AssignItems(discipline, progress, notes, selected);
        }

        /// <summary>
        /// Can be called with any collection, so it repeats the open-model check and rejects an
        /// empty collection with a message. It returns true only when records were saved.
        /// </summary>
        internal static bool AssignItems(Discipline discipline, int progress, string notes, ModelItemCollection selected)
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.Models.Count == 0) { MessageBox.Show("No hay un modelo abierto.", "PrisaVia-X BIM"); return false; }
            if (selected.Count == 0) { MessageBox.Show("Seleccione uno o varios elementos del modelo.", ModuleInfo.Title(discipline)); return false; }

            // Selected items are first mapped to the items that get records. For Equipos this can
            // be an ancestor, and two selections that resolve to one item produce one record.
            ModelItemCollection items = AssignmentRoots(discipline, selected);
            if (items.Count == 0) { MessageBox.Show("No se encontraron elementos válidos en la selección.", ModuleInfo.Title(discipline)); return false; }
            Dictionary<string, ProgressRecord> map = ProgressStore.Load(discipline, false);
            // One timestamp is shared by every item in this assignment, so all of them show the
            // same update time and history time.
            DateTime now = DateTime.Now;
            // The color lookup runs before anything changes, so a level with no color entry throws
            // before the model or the store is touched.
            Color color = ProgressStore.LoadColors(discipline)[progress];
            // Every descendant of each root is colored too, so geometry under an equipment is
            // painted even though only the root gets a record.
            ModelItemCollection toColor = ColorTargets(items);
            if (toColor.Count > 0) doc.Models.OverridePermanentColor(toColor, new Autodesk.Navisworks.Api.Color(color.R / 255.0, color.G / 255.0, color.B / 255.0));
            foreach (ModelItem item in items)
            {
                string id = ModelData.Id(item);
                ProgressRecord old;
                // When there is no previous record, old stays null. Only the previous history is
                // carried over; every other field is rebuilt from the model.
                map.TryGetValue(id, out old);
                ProgressRecord r = new ProgressRecord
                {
                    Id = id, Guid = item.InstanceGuid == Guid.Empty ? "" : item.InstanceGuid.ToString("D"),
                    Name = ModelData.First(item, "NAME", "Name"), Tag = ModelData.First(item, "TAG", "Tag"),
                    Type = ModelData.First(item, "TYPE", "Type"), SourceFile = ModelData.First(item, "Source File", "File Name"),
                    ModelPath = ModelData.PathOf(item), Progress = progress, Updated = now,
                    User = Environment.UserName, Notes = notes ?? ""
                };
                // Falls back to the item's display name when neither NAME nor Name gives a value.
                if (string.IsNullOrWhiteSpace(r.Name)) r.Name = item.DisplayName ?? "";
                // Technical values are captured fresh from the model on each assignment; the
                // previous record's values are not kept.
                foreach (KeyValuePair<string, string> k in ModelData.Capture(item, discipline)) r.Technical[k.Key] = k.Value;
                // Old changes are copied first and the new change is appended, so History gains
                // one entry per assignment; after a second assignment an item has two entries.
                if (old != null) r.History.AddRange(old.History);
                r.History.Add(new ProgressChange { Progress = progress, Updated = now, User = r.User, Notes = r.Notes });
                // Replaces the entry under this id, so each model item keeps at most one record in
                // the discipline's map.
                map[id] = r;
                PropertiesWriter.Write(item, discipline, r);
            }
            // The map is saved once after all items. If the loop throws, the stored map stays as
            // it was, although colors and tabs already written remain.
            ProgressStore.Save(discipline, map);
            MessageBox.Show("Avance " + progress + " % guardado en " + items.Count + " elemento(s).", ModuleInfo.Title(discipline));
            return true;
        }

        /// <summary>
        /// Expands each item into itself plus all of its descendants.
        /// </summary>
        internal static ModelItemCollection ColorTargets(IEnumerable<ModelItem> selected)
        {
            ModelItemCollection result = new ModelItemCollection();
            foreach (ModelItem item in selected) foreach (ModelItem d in item.DescendantsAndSelf) result.Add(d);
            return result;
        }

        /// <summary>
        /// For Equipos, each selected item is replaced by the first entry of AncestorsAndSelf whose
        /// TYPE property reads EQUI, or kept when none does. Other disciplines use the selected
        /// item directly. Results are deduplicated by id, ignoring case.
        /// </summary>
        private static ModelItemCollection AssignmentRoots(Discipline discipline, IEnumerable<ModelItem> selected)
        {
            ModelItemCollection result = new ModelItemCollection();
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ModelItem item in selected)
            {
                ModelItem root = item;
                if (discipline == Discipline.Equipos)
                {
                    foreach (ModelItem candidate in item.AncestorsAndSelf)
                        if (HasPropertyValue(candidate, "TYPE", "EQUI")) { root = candidate; break; }
                }
                string id = ModelData.Id(root);
                // HashSet.Add returns false for an id already seen, so later selections that
                // resolve to the same root are dropped.
                if (used.Add(id)) result.Add(root);
            }
            return result;
        }

        /// <summary>
        /// Matches the property by display name or internal name, ignoring case, then compares its
        /// display string with the expected text, also ignoring case; for example, "equi" matches
        /// "EQUI".
        /// </summary>
        private static bool HasPropertyValue(ModelItem item, string propertyName, string expected)
        {
            foreach (PropertyCategory category in item.PropertyCategories)
            {
                foreach (DataProperty property in category.Properties)
                {
                    if (!string.Equals(property.DisplayName, propertyName, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase)) continue;
                    // A property whose value throws when read is skipped, and the search continues
                    // with the next property.
                    try
                    {
                        // A null value compares as an empty string.
                        string value = property.Value != null ? property.Value.ToDisplayString() : "";
                        if (string.Equals(value, expected, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch { }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Read-side actions that work from the discipline's stored records, matched to the model by
    /// id.
    /// </summary>
    internal static class ModuleActions
    {
        internal static void Visualize(Discipline d)
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || doc.Models.Count == 0) { MessageBox.Show("No hay un modelo abierto.", "PrisaVia-X BIM"); return; }
            Dictionary<string, ProgressRecord> map = ProgressStore.Load(d, false);
            ModelItemCollection found = new ModelItemCollection();
            // Walks every item of every loaded model, so the cost grows with the size of the model
            // tree, not with the number of records.
            foreach (ModelItem root in doc.Models.RootItems)
                foreach (ModelItem item in root.DescendantsAndSelf)
                    if (map.ContainsKey(ModelData.Id(item))) found.Add(item);
            if (found.Count == 0) { MessageBox.Show("No se encontraron elementos registrados en el modelo.", ModuleInfo.Title(d)); return; }
            // The matched items replace the current selection before the view zooms to their
            // combined box.
            doc.CurrentSelection.CopyFrom(found);
            // Zooming is done on a copy of the viewpoint, which is then copied back into the
            // current viewpoint.
            Viewpoint vp = doc.CurrentViewpoint.CreateCopy();
            vp.ZoomBox(found.BoundingBox(true));
            doc.CurrentViewpoint.CopyFrom(vp);
            MessageBox.Show(found.Count + " elemento(s) localizados.", ModuleInfo.Title(d));
        }

        internal static void Refresh(Discipline d)
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Unlike the other actions, this returns without a message when no model is open.
            if (doc == null || doc.Models.Count == 0) return;
            Dictionary<string, ProgressRecord> map = ProgressStore.Load(d, false);
            // Keeps one empty collection per level, so each level can be recolored with a single
            // override call.
            Dictionary<int, ModelItemCollection> groups = ProgressStore.Levels.ToDictionary(x => x, x => new ModelItemCollection());
            int count = 0;
            foreach (ModelItem root in doc.Models.RootItems)
                foreach (ModelItem item in root.DescendantsAndSelf)
                    if (map.TryGetValue(ModelData.Id(item), out ProgressRecord r))
                    {
                        // A record whose progress isn't one of the levels still gets its property
                        // tab rewritten, but it isn't recolored or counted.
                        if (groups.ContainsKey(r.Progress)) groups[r.Progress].Add(item);
                        PropertiesWriter.Write(item, d, r);
                    }
            foreach (int p in ProgressStore.Levels)
                if (groups[p].Count > 0)
                {
                    Color c = ProgressStore.LoadColors(d)[p];
                    doc.Models.OverridePermanentColor(groups[p], new Autodesk.Navisworks.Api.Color(c.R / 255.0, c.G / 255.0, c.B / 255.0));
                    // The reported count is the number of recolored items, so it can be lower than
                    // the number of tabs rewritten.
                    count += groups[p].Count;
                }
            MessageBox.Show("Se actualizaron " + count + " elemento(s).", ModuleInfo.Title(d));
        }

        /// <summary>
        /// Shows one grid row per change, with records ordered by name and each record's changes
        /// newest first, so one element can fill several rows.
        /// </summary>
        internal static void ShowHistory(Discipline d)
        {
            Dictionary<string, ProgressRecord> map = ProgressStore.Load(d, false);
            Form f = new Form { Text = "Historial · " + ModuleInfo.Title(d), Width = 900, Height = 520, StartPosition = FormStartPosition.CenterScreen };
            DataGridView g = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            g.Columns.Add("Elemento", "Elemento"); g.Columns.Add("TAG", "TAG"); g.Columns.Add("Avance", "Avance");
            g.Columns.Add("Fecha", "Fecha"); g.Columns.Add("Usuario", "Usuario"); g.Columns.Add("Observaciones", "Observaciones");
            foreach (ProgressRecord r in map.Values.OrderBy(x => x.Name))
                foreach (ProgressChange c in r.History.OrderByDescending(x => x.Updated))
                    g.Rows.Add(r.Name, r.Tag, c.Progress + " %", c.Updated.ToString("yyyy-MM-dd HH:mm"), c.User, c.Notes);
            // The using statement disposes the form after the modal dialog closes.
            f.Controls.Add(g); using (f) f.ShowDialog();
        }

        /// <summary>
        /// Writes the dashboard only when the discipline has records and the user picks a file;
        /// cancelling the dialog ends without a message.
        /// </summary>
        internal static void Export(Discipline d)
        {
            Dictionary<string, ProgressRecord> map = ProgressStore.Load(d, false);
            if (map.Count == 0) { MessageBox.Show("No existen registros para generar el reporte.", ModuleInfo.Title(d)); return; }
            using (SaveFileDialog s = new SaveFileDialog())
            {
                s.Title = "Guardar dashboard"; s.Filter = "Dashboard HTML (*.html)|*.html";
                // The suggested name joins the module key and the current time formatted as
                // yyyyMMdd_HHmm, and ends in .html.
                s.FileName = "Dashboard_SC_BIM_" + ModuleInfo.Key(d) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".html";
                if (s.ShowDialog() != DialogResult.OK) return;
                Dashboard.Create(s.FileName, d, map.Values.ToList(), ProgressStore.LoadColors(d));
                MessageBox.Show("Dashboard generado correctamente:\n" + s.FileName, ModuleInfo.Title(d));
            }
        }

        internal static void ConfigureColors(Discipline d)
        {
            Dictionary<int, Color> current = ProgressStore.LoadColors(d);
            using (ColorsForm f = new ColorsForm(d, current))
                if (f.ShowDialog() == DialogResult.OK)
                {
                    ProgressStore.SaveColors(d, f.Colors);
                    MessageBox.Show("Colores guardados.", ModuleInfo.Title(d));
                }
        }
    }

    /// <summary>
    /// Writes one self-contained HTML page. Records and level colors are embedded as JSON literals,
    /// and inline script renders summary cards, two charts and a filterable table.
    /// </summary>
    internal static class Dashboard
    {
        internal static void Create(string file, Discipline d, List<ProgressRecord> records, Dictionary<int, Color> colors)
        {
            // The JSON is built by hand. Strings go through J, which escapes the value, while
            // progress values are written as bare numbers, and each record carries its full change
            // history.
            string recordsJson = "[" + string.Join(",", records.Select(r => "{" + J("id", r.Id) + "," + J("name", r.Name) + "," + J("tag", r.Tag) + ",\"progress\":" + r.Progress + "," + J("updated", r.Updated.ToString("yyyy-MM-dd HH:mm:ss")) + "," + J("user", r.User) + "," + J("notes", r.Notes) + "," + J("type", r.Type) + "," + J("source", r.SourceFile) + ",\"history\":[" + string.Join(",", r.History.Select(change => "{\"progress\":" + change.Progress + "," + J("updated", change.Updated.ToString("yyyy-MM-dd HH:mm:ss")) + "," + J("user", change.User) + "," + J("notes", change.Notes) + "}")) + "]}")) + "]";
            // Maps each level to a hex color; for example, a color of 255,128,0 under level 50
            // becomes "50":"#FF8000".
            string colorsJson = "{" + string.Join(",", colors.Select(c => "\"" + c.Key + "\":\"#" + c.Value.R.ToString("X2") + c.Value.G.ToString("X2") + c.Value.B.ToString("X2") + "\"")) + "}";
            StringBuilder h = new StringBuilder();
            h.Append("<!doctype html><html lang='es'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'>");
            // Titles are HTML-encoded. Chart.js is loaded from a CDN; if it is missing, the script
            // skips the charts but the cards and table still render.
            h.Append("<title>").Append(E(ModuleInfo.Title(d))).Append("</title><script src='https://cdn.jsdelivr.net/npm/chart.js@4.4.7/dist/chart.umd.min.js'></script>");
            h.Append("<style>*{box-sizing:border-box}body{margin:0;background:#eef3f7;color:#183247;font-family:Segoe UI,Arial}header{background:linear-gradient(125deg,#0b3558,#0e6ea8);color:#fff;padding:25px 4%;display:flex;justify-content:space-between}h1{margin:0}.brand{color:#9bdff0;font-weight:800;letter-spacing:2px}.meta{text-align:right;font-size:12px;line-height:1.6}main{max-width:1500px;margin:auto;padding:22px}.filters,.panel,.card{background:#fff;border-radius:12px;box-shadow:0 3px 14px #1232}.filters{padding:15px;display:flex;gap:10px;margin-bottom:16px}input,select,button{padding:10px;border:1px solid #bfd0db;border-radius:7px}input{flex:1}button{background:#0b3558;color:white}.cards{display:grid;grid-template-columns:repeat(5,1fr);gap:13px}.card{padding:17px;border-top:4px solid #0e6ea8}.card span{font-size:11px;color:#6c8191;text-transform:uppercase}.card strong{display:block;font-size:27px;margin-top:7px}.grid{display:grid;grid-template-columns:1fr 1fr;gap:17px;margin-top:17px}.panel{padding:18px}.chart{height:300px}.table{overflow:auto;max-height:500px}table{width:100%;border-collapse:collapse;font-size:12px}th{background:#123f61;color:#fff;padding:10px;text-align:left;position:sticky;top:0}td{padding:9px;border-bottom:1px solid #dde7ed}.badge{color:#fff;padding:4px 9px;border-radius:12px;font-weight:bold}footer{text-align:center;padding:20px;color:#687d8e}@media(max-width:800px){.cards{grid-template-columns:1fr 1fr}.grid{grid-template-columns:1fr}}@media print{.filters{display:none}.panel,.card{box-shadow:none;border:1px solid #ccd8e0}}</style></head><body>");
            h.Append("<header><div><div class='brand'>PRISAVIA-X · INGENIERÍA DIGITAL INDUSTRIAL</div><h1>").Append(E(ModuleInfo.Title(d))).Append("</h1><div>Reporte ejecutivo de construcción</div></div><div class='meta'>Generado: ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append("<br>Usuario: ").Append(E(Environment.UserName)).Append("</div></header><main>");
            // The level filter lists the same five levels as the script's chart array; records at
            // any other level appear only when all levels are shown.
            h.Append("<section class='filters'><input id='q' placeholder='Buscar TAG, NAME, usuario u observación'><select id='level'><option value=''>Todos los avances</option><option>10</option><option>30</option><option>50</option><option>80</option><option>100</option></select><button onclick='window.print()'>Imprimir / PDF</button></section>");
            h.Append("<section class='cards'><article class='card'><span>Total</span><strong id='total'></strong></article><article class='card'><span>Avance general</span><strong id='avg'></strong></article><article class='card'><span>Terminados</span><strong id='done'></strong></article><article class='card'><span>En proceso</span><strong id='process'></strong></article><article class='card'><span>Datos incompletos</span><strong id='missing'></strong></article></section>");
            h.Append("<section class='grid'><article class='panel'><h2>Distribución del avance</h2><div class='chart'><canvas id='donut'></canvas></div></article><article class='panel'><h2>Avance por elemento</h2><div class='chart'><canvas id='bars'></canvas></div></article></section>");
            h.Append("<section class='panel' style='margin-top:17px'><h2>Detalle de registros</h2><div class='table'><table><thead><tr><th>Elemento</th><th>TAG</th><th>Tipo</th><th>Avance</th><th>Actualizado</th><th>Usuario</th><th>Observaciones</th><th>ID Navisworks</th></tr></thead><tbody id='body'></tbody></table></div></section></main>");
            h.Append("<footer>PrisaVia-X · Ingeniería Digital Industrial · Laura Méndez Ruiz · Documento confidencial</footer><script>");
            // Data goes into script constants. Every field placed in the table passes through esc,
            // except the preformatted date and the numeric progress.
            h.Append("const DATA=").Append(recordsJson).Append(",COLORS=").Append(colorsJson).Append(";let filtered=DATA,charts={};const esc=s=>String(s||'').replace(/[&<>\"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','\"':'&quot;',\"'\":'&#39;'}[c]));");
            // Cards count over the filtered set. The average is the sum divided by the count, so
            // 10, 50 and 100 give 53.3 %, and an empty set shows 0. Done means exactly 100, in
            // process means 1 to 99, and missing means no name or no tag.
            h.Append("function render(){let n=filtered.length,a=n?filtered.reduce((s,x)=>s+x.progress,0)/n:0;total.textContent=n;avg.textContent=a.toFixed(1)+' %';done.textContent=filtered.filter(x=>x.progress===100).length;process.textContent=filtered.filter(x=>x.progress>0&&x.progress<100).length;missing.textContent=filtered.filter(x=>!x.name||!x.tag).length;body.innerHTML=filtered.map(x=>`<tr><td><b>${esc(x.name||'Sin información')}</b></td><td>${esc(x.tag||'Sin información')}</td><td>${esc(x.type||'Sin información')}</td><td><span class='badge' style='background:${COLORS[x.progress]}'>${x.progress} %</span></td><td>${x.updated}</td><td>${esc(x.user)}</td><td>${esc(x.notes||'Sin información')}</td><td>${esc(x.id)}</td></tr>`).join('');");
            // Old charts are destroyed before new ones are drawn on the same canvases. The bar
            // chart shows the 20 highest records, labelled by name or else by tag.
            h.Append("let levels=[10,30,50,80,100],counts=levels.map(p=>filtered.filter(x=>x.progress===p).length);if(charts.d)charts.d.destroy();if(charts.b)charts.b.destroy();if(window.Chart){charts.d=new Chart(donut,{type:'doughnut',data:{labels:levels.map(x=>x+' %'),datasets:[{data:counts,backgroundColor:levels.map(x=>COLORS[x])}]},options:{maintainAspectRatio:false}});let top=[...filtered].sort((a,b)=>b.progress-a.progress).slice(0,20);charts.b=new Chart(bars,{type:'bar',data:{labels:top.map(x=>x.name||x.tag),datasets:[{label:'Avance (%)',data:top.map(x=>x.progress),backgroundColor:top.map(x=>COLORS[x.progress])}]},options:{maintainAspectRatio:false,indexAxis:'y',scales:{x:{max:100,beginAtZero:true}}}})}}");
            // Search matches against all of a record's values joined as lowercase text, and the
            // level filter compares numerically. Each change re-renders from the full DATA set.
            h.Append("function apply(){let s=q.value.toLowerCase();filtered=DATA.filter(x=>(!s||Object.values(x).join(' ').toLowerCase().includes(s))&&(!level.value||x.progress==+level.value));render()}q.oninput=apply;level.onchange=apply;render();</script></body></html>");
            // Written as UTF-8 with a byte-order mark, overwriting any existing file.
            File.WriteAllText(file, h.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Builds one JSON string member; the name is written as given and only the value is
        /// escaped.
        /// </summary>
        private static string J(string n, string v) { return "\"" + n + "\":\"" + Js(v) + "\""; }
        private static string Js(string v) { return (v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("<", "\\u003c"); }
        /// <summary>
        /// HTML-encodes text for the markup, treating null as empty.
        /// </summary>
        private static string E(string v) { return WebUtility.HtmlEncode(v ?? ""); }
    }
}
