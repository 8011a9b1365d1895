using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelsaVel.Navisworks.MELSALIX.DataManager;
using Xunit;

namespace SelsaVel.Navisworks.MELSALIX.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void AssignItemsStoresTheRecordColoursTheItemAndWritesItsTab()
        {
            var doc = Host.Open();
            var items = new Autodesk.Navisworks.Api.ModelItemCollection(); items.Add(Host.Item(doc, "P-102"));
            Assert.True(Host.Answer(() => Assert.True(ProgressAssignment.AssignItems(Discipline.Equipos, 50, "Montada", items))).Count == 1);
            string project = Path.ChangeExtension(doc.FileName, ".scnavis");
            Assert.Contains("avance=\"50\"", File.ReadAllText(project));
            var item = Host.Item(doc, "P-102");
            Assert.Equal(215 / 255.0, item.PermanentColor.G, 3);
            Assert.Equal("50 %", Host.Tab(item, "Equipment Progress", "Porcentaje de avance"));
            Assert.Equal("Montada", Host.Tab(item, "Equipment Progress", "Observaciones"));
        }

        [Fact]
        public void DataManagerStoresTheSelectionAndReportsIt()
        {
            var doc = Host.Open();
            Host.Select(doc, "V-101");
            Assert.Equal(1, DataManagerStore.AddSelection(doc));
            var row = DataManagerStore.LoadRows(doc).Single();
            Assert.Equal("V-101", row.Tag);
            Assert.Equal("Separador bifásico", row.Description);
            Assert.Same(Host.Item(doc, "V-101"), row.ModelNode);
            string html = Path.Combine(Path.GetDirectoryName(doc.FileName), "r.html");
            using (var db = new SQLiteDatabase(DataManagerReport.DatabasePath(doc)))
                DataManagerReport.Create(html, doc.Title, db.Query("SELECT * FROM Elements WHERE ProjectId=?1;", DataManagerReport.ProjectId(doc)), new List<string>(), new HashSet<string>());
            Assert.Contains("<td>V-101</td>", File.ReadAllText(html));
        }
    }
}
