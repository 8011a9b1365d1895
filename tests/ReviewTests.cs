/*
 * Exercises reviews through the services their windows call: ReviewStore, ReviewCreationService,
 * ReviewActions, the report generator and the property writer. Create selects elements and files a
 * finding with a fixed draft, then the tests check numbering, captures, saved viewpoints and
 * history. Later tests update, close, report and tab-write those findings. They also check that
 * saved sessions replace their own entry and that a damaged store file falls back to its backup.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Navisworks.Api;
using SelsaVel.Navisworks.MELSALIX.Reviews;
using Xunit;

namespace SelsaVel.Navisworks.MELSALIX.Tests
{
    /// <summary>The reviews through the services their windows call.</summary>
    public class ReviewTests
    {
        /// <summary>
        /// Elements are taken from the current selection, so selecting has to come first; with no
        /// names, the finding links no element.
        /// </summary>
        static ReviewRecord Create(Document doc, string title, params string[] selected)
        {
            Host.Select(doc, selected);
            return ReviewCreationService.Create(new ReviewDraft { Title = title, Priority = "Alta", Responsible = "Ana", Description = "Interferencia" });
        }

        [Fact]
        public void SavedSessionsAreKeptAndTheLastSavedIsActive()
        {
            Host.Open();
            var first = new ReviewProjectInfo { ProjectName = "Planta", ReviewName = "Sesión 1" };
            ReviewStore.SaveProject(first);
            ReviewStore.SaveProject(new ReviewProjectInfo { ProjectName = "Planta", ReviewName = "Sesión 2", Stage = 60 });
            Assert.Equal("Sesión 2", ReviewStore.LoadProject().ReviewName);
            first.ReviewName = "Sesión 1 revisada";
            // Saving the renamed first session replaces its entry, because the file still holds
            // two, so a session is not matched by its name.
            ReviewStore.SaveProject(first);
            Assert.Equal("Sesión 1 revisada", ReviewStore.LoadProject().ReviewName);
            Assert.Equal(2, XElement.Load(ReviewStore.ProjectInfoFile).Elements("RevisionProyecto").Count());
        }

        [Fact]
        public void NewFindingsAreNumberedWithCaptureViewpointAndHistory()
        {
            var doc = Host.Open();
            var first = Create(doc, "Choque con soporte", "V-101", "P-102");
            var second = Create(doc, "Falta válvula");
            // Numbers follow creation order as REV plus four digits.
            Assert.Equal("REV-0001", first.Number);
            Assert.Equal("REV-0002", second.Number);
            Assert.Equal(new[] { "V-101", "P-102" }, first.Elements.Select(e => e.Tag).ToArray());
            // Captures are written under SC_Revisiones\Capturas in the model's folder.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(doc.FileName), "SC_Revisiones", "Capturas"), Path.GetDirectoryName(first.CapturePath));
            Assert.True(File.Exists(first.CapturePath));
            var root = doc.SavedViewpoints.ToSavedItemCollection().OfType<FolderItem>().Single(f => f.DisplayName == SavedViewpointService.RootName);
            var open = root.Children.OfType<FolderItem>().Single(f => f.DisplayName == "Abiertas");
            // The viewpoint name is number, priority, title and then the first tag only; a finding
            // with no elements has no tag part.
            Assert.Equal(new[] { "REV-0001 | Alta | Choque con soporte | V-101", "REV-0002 | Alta | Falta válvula" }, open.Children.Select(v => v.DisplayName).ToArray());
            var entry = ReviewStore.Load().Single(r => r.Number == "REV-0001").History.Single();
            Assert.Equal("Abierta", entry.NewState);
            // The creation entry states how many elements were linked.
            Assert.Equal("Creación de hallazgo visual vinculado a 2 elemento(s)", entry.Changes);
        }

        [Fact]
        public void GoToSelectsTheElementsAndRestoresTheSavedViewpoint()
        {
            var doc = Host.Open();
            var review = Create(doc, "Soporte", "P-102");
            // The stored element id no longer matches, so GoTo must find the element by its tag.
            review.Elements[0].Id = "otro-id";
            doc.CurrentSelection.Clear();
            Host.Answer(() => Assert.True(ReviewActions.GoTo(review)));
            Assert.Equal("P-102", doc.CurrentSelection.SelectedItems.Single().DisplayName);
            Assert.Equal(review.SavedViewpointName, doc.SavedViewpoints.CurrentSavedViewpoint.DisplayName);
            Assert.Equal(12, doc.CurrentViewpoint.Value.ZoomedBox.Max.X);
        }

        [Fact]
        public void UpdateAndCloseRecordStateAndHistory()
        {
            var doc = Host.Open();
            var review = Create(doc, "Aislamiento", "L-100-001");
            // The last argument true makes the update take a new capture; the checks below show it
            // becomes both the evidence and the finding's capture, and that the viewpoint moves to
            // the Respondidas folder.
            ReviewActions.Update(review, "Respondida", "Crítica", 60, "Luis", "Se reubica", true);
            var updated = ReviewStore.Load().Single();
            Assert.Equal("Respondida", updated.State);
            Assert.Equal("Crítica", updated.Priority);
            Assert.Equal(60, updated.Stage);
            Assert.Equal("Se reubica", updated.Response);
            Assert.Equal("Respondidas", updated.SavedViewpointFolder);
            Assert.True(File.Exists(updated.History[1].EvidencePath));
            Assert.Equal(updated.CapturePath, updated.History[1].EvidencePath);
            ReviewActions.Close(updated);
            var closed = ReviewStore.Load().Single();
            Assert.Equal("Cerrada", closed.State);
            Assert.NotNull(closed.ClosedDate);
            // The history keeps one entry per state, from creation to closing.
            Assert.Equal(new[] { "Abierta", "Respondida", "Cerrada" }, closed.History.Select(h => h.NewState).ToArray());
        }

        [Fact]
        public void UpdateOfAFindingNoLongerStoredThrows()
        {
            var doc = Host.Open();
            Create(doc, "Uno", "P-102");
            // Updating an id that is not stored throws instead of adding a new finding.
            Assert.Throws<InvalidOperationException>(() => ReviewActions.Update(new ReviewRecord { Id = "borrada" }, "Cerrada", "Media", 30, "", "", false));
        }

        [Fact]
        public void ReportHoldsCountsFindingsAndTheEmbeddedCapture()
        {
            var doc = Host.Open();
            Create(doc, "Choque", "V-101");
            var second = Create(doc, "Acceso", "PT-103");
            ReviewActions.Close(second);
            string file = Path.Combine(Path.GetDirectoryName(doc.FileName), "reporte.html");
            ReviewReportGenerator.Create(file, ReviewStore.Load());
            string html = File.ReadAllText(file);
            // Open and closed findings are counted separately in the report heading.
            Assert.Contains("<b>2 hallazgo(s)</b>: 1 abierto(s), 1 cerrado(s)", html);
            Assert.Contains("<td>REV-0002</td><td><b>Acceso</b><br><small>PT-103</small>", html);
            // The capture is embedded in the HTML as a base64 PNG, not linked.
            Assert.Contains("<img src='data:image/png;base64,", html);
        }

        [Fact]
        public void ReviewTabIsWrittenOnTheElementAndReplacedOnRewrite()
        {
            var doc = Host.Open();
            var review = Create(doc, "Pintura", "V-101");
            var part = Host.Item(doc, "Boquilla N1");
            // The nested part receives the review of its equipment V-101.
            Assert.True(ReviewPropertyWriter.WriteForSelection(part));
            ReviewActions.Update(review, "Corregida", "Alta", 30, "Ana", "Repintado", false);
            Assert.True(ReviewPropertyWriter.WriteForSelection(part));
            // Writing again replaces the review category rather than adding a second one.
            Assert.Single(part.PropertyCategories, c => c.DisplayName == "INteghra-X Reviews");
            Assert.Equal("Corregida", Host.Tab(part, "INteghra-X Reviews", "Estado"));
            Assert.Equal("Repintado", Host.Tab(part, "INteghra-X Reviews", "Último comentario"));
        }

        [Fact]
        public void SelectingAgainKeepsTheProgressTabAndAddsTheReviewTab()
        {
            var doc = Host.Open();
            var watcher = new SelectionWatcher();
            watcher.OnLoaded();
            try
            {
                Host.Select(doc, "V-101");
                Host.Answer(() => Assert.True(ProgressAssignment.Assign(Discipline.Equipos, 50, "")));
                Create(doc, "Pintura", "V-101");
                // Selecting again with the watcher attached must write the review tab without
                // removing the progress tab.
                Host.Select(doc, "V-101");
            }
            finally { watcher.OnUnloading(); }
            var item = Host.Item(doc, "V-101");
            Assert.Equal("Pintura", Host.Tab(item, "INteghra-X Reviews", "Título"));
            Assert.Equal("50 %", Host.Tab(item, "Equipment Progress", "Porcentaje de avance"));
        }

        [Fact]
        public void DamagedFileIsReadFromItsBackupAndWithoutOneLoadThrows()
        {
            var doc = Host.Open();
            Create(doc, "Uno", "V-101");
            Create(doc, "Dos", "P-102");
            // Truncated XML makes Load read the .bak file, which holds the state before the last
            // save, so only REV-0001 remains.
            File.WriteAllText(ReviewStore.ProjectFile, "<SCRevisiones><Revision");
            Assert.Equal("REV-0001", ReviewStore.Load().Single().Number);
            File.WriteAllText(ReviewStore.ProjectFile + ".bak", "dañado");
            // With the backup damaged too, Load throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => ReviewStore.Load());
        }
    }
}
