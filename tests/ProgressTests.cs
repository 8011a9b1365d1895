/*
 * Drives the progress module the way ModuleForm and the ribbon do, through ProgressAssignment and
 * ModuleActions. It also covers the selection watcher and the startup logger. Assign selects model
 * items and records a progress level for a discipline. The result is persisted next to the model
 * in a .scnavis file, shows as a property tab, and colours the model. Other actions reload those
 * records to select, refresh, list history, configure colours or build a dashboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Xunit;

namespace SelsaVel.Navisworks.MELSALIX.Tests
{
    /// <summary>The progress module as ModuleForm and the ribbon join it, and the two event watchers.</summary>
    public class ProgressTests
    {
        /// <summary>
        /// Assign runs inside Host.Answer so any form it opens is dealt with, and it must return
        /// true.
        /// </summary>
        static void Assign(Document doc, Discipline d, int level, string notes, params string[] names)
        {
            Host.Select(doc, names);
            Host.Answer(() => Assert.True(ProgressAssignment.Assign(d, level, notes)));
        }

        [Fact]
        public void AssignRollsANestedPartUpToItsEquipmentAndKeepsTheHistory()
        {
            var doc = Host.Open();
            // Boquilla N1 is a part nested in V-101, so its progress is recorded against V-101.
            Assign(doc, Discipline.Equipos, 30, "Izada", "Boquilla N1");
            // The part and its equipment are selected together, yet they resolve to one record
            // whose history keeps both levels.
            Assign(doc, Discipline.Equipos, 80, "Conectada", "Boquilla N1", "V-101");
            var records = ProgressStore.Load(Discipline.Equipos, true);
            var record = records.Values.Single();
            Assert.Equal("V-101", record.Tag);
            Assert.Equal(80, record.Progress);
            Assert.Equal(new[] { 30, 80 }, record.History.Select(h => h.Progress).ToArray());
            // The tab counts updates on the equipment, so two assignments give "2".
            Assert.Equal("2", Host.Tab(Host.Item(doc, "V-101"), "Equipment Progress", "Número de actualizaciones"));
            // The colour for 80 % has green 123, and it is applied to the selected part as well.
            Assert.Equal(123 / 255.0, Host.Item(doc, "Boquilla N1").PermanentColor.G, 3);
        }

        [Fact]
        public void ModuleFormAssignsTheClickedLevelWithTheTypedNotes()
        {
            var doc = Host.Open();
            Host.Select(doc, "P-102");
            using (var form = new ModuleForm(Discipline.Equipos))
            {
                // The form is shown so its button can be selected; PerformClick does nothing on a
                // control that cannot be selected.
                form.Show();
                var button = form.Controls.OfType<Button>().Single(b => b.Text == "50 %");
                // The notes form is the one with a text box; its notes are typed and saved, and
                // any other form is closed.
                Host.Answer(() => button.PerformClick(), f =>
                {
                    var notes = f.Controls.OfType<TextBox>().FirstOrDefault();
                    if (notes == null) { f.Close(); return; }
                    notes.Text = "Nivelada"; f.Controls.OfType<Button>().Single(b => b.Text == "Guardar").PerformClick();
                });
            }
            // Progress is saved next to the model in a .scnavis file, with the level as the avance
            // attribute.
            Assert.Contains("avance=\"50\"", File.ReadAllText(Path.ChangeExtension(doc.FileName, ".scnavis")));
            Assert.Equal("Nivelada", ProgressStore.Load(Discipline.Equipos, true).Values.Single().Notes);
            Assert.Equal("50 %", Host.Tab(Host.Item(doc, "P-102"), "Equipment Progress", "Porcentaje de avance"));
            // The colour for 50 % has green 215.
            Assert.Equal(215 / 255.0, Host.Item(doc, "P-102").PermanentColor.G, 3);
        }

        [Fact]
        public void AssignWithNothingSelectedRecordsNothing()
        {
            var doc = Host.Open();
            // With nothing selected, exactly one form appears, Assign returns false, and no record
            // is written.
            Assert.Single(Host.Answer(() => Assert.False(ProgressAssignment.Assign(Discipline.Tuberias, 50, ""))));
            Assert.Empty(ProgressStore.Load(Discipline.Tuberias, true));
        }

        [Fact]
        public void VisualizeSelectsAndFramesTheTrackedItems()
        {
            var doc = Host.Open();
            Assign(doc, Discipline.Tuberias, 50, "", "L-100-001");
            doc.CurrentSelection.Clear();
            Host.Answer(() => ModuleActions.Visualize(Discipline.Tuberias));
            Assert.Equal("L-100-001", doc.CurrentSelection.SelectedItems.Single().DisplayName);
            // The zoomed box changes after Visualize, which shows the view was framed on the
            // selected item.
            Assert.Equal(10, doc.CurrentViewpoint.Value.ZoomedBox.Max.X);
        }

        [Fact]
        public void RefreshRewritesColoursAndTabsFromTheStoredRecords()
        {
            var first = Host.Open();
            Assign(first, Discipline.Instrumentos, 100, "Calibrado", "PT-103");
            string file = Path.ChangeExtension(first.FileName, ".scnavis");
            // This injects an element whose avance and actualizado cannot be parsed, and Load
            // still returns it instead of failing.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<Elementos>", "<Elementos><Elemento id='a' nombre='A' avance='diez' actualizado='ayer'/>"));
            Assert.Equal(2, ProgressStore.Load(Discipline.Instrumentos, true).Count);
            // Reopening gives a document without colours, so anything seen later comes from
            // Refresh reading the stored records.
            var doc = Host.Open(first.FileName);
            Assert.Null(Host.Item(doc, "PT-103").PermanentColor);
            Host.Answer(() => ModuleActions.Refresh(Discipline.Instrumentos));
            Assert.Equal(167 / 255.0, Host.Item(doc, "PT-103").PermanentColor.G, 3);
            // 100 % maps to the state "Terminado" and to the colour with green 167.
            Assert.Equal("Terminado", Host.Tab(Host.Item(doc, "PT-103"), "Instrument Progress", "Estado"));
        }

        [Fact]
        public void HistoryShowsOneRowPerChangeNewestFirst()
        {
            var doc = Host.Open();
            Assign(doc, Discipline.Equipos, 10, "Recibido", "P-102");
            Assign(doc, Discipline.Equipos, 50, "Montado", "P-102");
            var rows = new List<string>();
            Host.Answer(() => ModuleActions.ShowHistory(Discipline.Equipos), f =>
            {
                var grid = f.Controls.OfType<DataGridView>().Single();
                // Cells 2 and 5 of each history row hold the level and the notes.
                foreach (DataGridViewRow r in grid.Rows) rows.Add(r.Cells[2].Value + " " + r.Cells[5].Value);
                f.Close();
            });
            // The newest change is listed first.
            Assert.Equal(new[] { "50 % Montado", "10 % Recibido" }, rows.ToArray());
        }

        [Fact]
        public void ConfiguredColoursAreSavedPerDisciplineAndShownInTheDashboard()
        {
            var doc = Host.Open();
            Assign(doc, Discipline.Civil, 30, "Vaciado", "P-102");
            Host.Answer(() => ModuleActions.ConfigureColors(Discipline.Civil), f =>
            {
                var form = f as ColorsForm;
                if (form == null) { f.Close(); return; }
                // Only level 30 is changed, and only for Civil.
                form.Colors[30] = System.Drawing.Color.FromArgb(1, 2, 3); form.Controls.OfType<Button>().Single(b => b.Text == "Guardar").PerformClick();
            });
            // Estructuras keeps its colour for level 10, which shows colours are saved per
            // discipline.
            Assert.Equal(System.Drawing.Color.FromArgb(220, 53, 69).ToArgb(), ProgressStore.LoadColors(Discipline.Estructuras)[10].ToArgb());
            string file = Path.Combine(Path.GetDirectoryName(doc.FileName), "d.html");
            // The dashboard embeds records and colours as JSON; for example, the colour 1, 2, 3
            // becomes "#010203".
            Dashboard.Create(file, Discipline.Civil, ProgressStore.Load(Discipline.Civil).Values.ToList(), ProgressStore.LoadColors(Discipline.Civil));
            string html = File.ReadAllText(file);
            Assert.Contains("\"tag\":\"P-102\"", html);
            Assert.Contains("\"notes\":\"Vaciado\"", html);
            Assert.Contains("\"30\":\"#010203\"", html);
        }

        [Fact]
        public void SelectionWatcherWritesTheStoredProgressOnANewlySelectedPart()
        {
            var doc = Host.Open();
            Assign(doc, Discipline.Equipos, 80, "", "V-101");
            var watcher = new SelectionWatcher();
            watcher.OnLoaded();
            // The watcher reacts only between OnLoaded and OnUnloading; the finally block detaches
            // it even if Select throws.
            try { Host.Select(doc, "Boquilla N1"); }
            finally { watcher.OnUnloading(); }
            // The nested part shows the 80 % stored for its equipment.
            Assert.Equal("80 %", Host.Tab(Host.Item(doc, "Boquilla N1"), "Equipment Progress", "Porcentaje de avance"));
        }

        [Fact]
        public void StartupLogsTheRegisteredRibbonOnceItsTimerTicks()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeTor", "ReviewsDemo", "NavisworksCarga.log");
            if (File.Exists(log)) File.Delete(log);
            // The plugin record and a ribbon tab are registered by hand; the tab Id is the plugin
            // id followed by the tab id, which is how startup finds the tab.
            Autodesk.Navisworks.Api.Application.Plugins.Add(new CommandHandlerPluginRecord("CybeTor.ReviewsTrial.Ribbon.SAL", new[] { new RibbonLayoutRecord("ReviewsRibbon.xaml") }));
            Autodesk.Windows.ComponentManager.Ribbon = new Autodesk.Windows.RibbonControl();
            Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(new Autodesk.Windows.RibbonTab { Id = "CybeTor.ReviewsTrial.Ribbon.SAL.ID_SCReviewsDemoTab", Title = "CybeTor Reviews", IsVisible = true });
            var startup = new ReviewsDemoStartup();
            startup.OnLoaded();
            // The dispatcher is pumped for 2.6 seconds so the startup timer can tick and write the
            // log; the stop timer then ends the frame.
            var frame = new DispatcherFrame();
            var stop = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.6) };
            stop.Tick += (s, e) => { stop.Stop(); frame.Continue = false; };
            stop.Start();
            Dispatcher.PushFrame(frame);
            startup.OnUnloading();
            string text = File.ReadAllText(log);
            Assert.Contains("Assembly loaded: ", text);
            Assert.Contains("Registered: True; Ribbon available: True; Tab: CybeTor Reviews; Visible: True", text);
            Assert.Contains("Layout: ReviewsRibbon.xaml", text);
        }
    }
}
