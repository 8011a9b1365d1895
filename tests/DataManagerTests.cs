/*
 * Exercises the data manager end to end, calling the same static DataManagerStore methods its
 * window uses and checking what is stored. Most tests start from Project, which opens a document
 * and stores a selection of three tagged items as rows. Each test then drives one feature and
 * reads the rows back: imports, datasheets, edits, filters, links, statuses or the report. Row
 * rereads the stored rows on every call, so assertions see persisted state rather than a list held
 * in memory. Write puts input files in the document's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Autodesk.Navisworks.Api;
using SelsaVel.Navisworks.MELSALIX.DataManager;
using Xunit;

namespace SelsaVel.Navisworks.MELSALIX.Tests
{
    /// <summary>The Data Manager through DataManagerStore, as its window calls it.</summary>
    public class DataManagerTests
    {
        /// <summary>
        /// The order matters: AddSelection stores whatever is currently selected, so selecting
        /// first makes these three tags the rows every later call works on.
        /// </summary>
        static Document Project()
        {
            var doc = Host.Open();
            Host.Select(doc, "V-101", "P-102", "PT-103");
            DataManagerStore.AddSelection(doc);
            return doc;
        }

        /// <summary>
        /// Single throws when the tag is missing or stored more than once, so every lookup also
        /// asserts one row per tag.
        /// </summary>
        static DataManagerRow Row(Document doc, string tag) { return DataManagerStore.LoadRows(doc).Single(r => r.Tag == tag); }

        static string Write(Document doc, string name, string text)
        {
            string file = Path.Combine(Path.GetDirectoryName(doc.FileName), name);
            // Writing UTF-8 without a byte-order mark keeps the first header cell as written, and
            // accented headers such as DESCRIPCIÓN are read back intact.
            File.WriteAllText(file, text, new UTF8Encoding(false));
            return file;
        }

        [Fact]
        public void SelectionIsStoredAndItsRowsSelectTheirModelItems()
        {
            var doc = Project();
            var rows = DataManagerStore.LoadRows(doc);
            // An ordinal sort makes the comparison independent of the order rows are stored in and
            // of the culture.
            Assert.Equal(new[] { "P-102", "PT-103", "V-101" }, rows.Select(r => r.Tag).OrderBy(t => t, StringComparer.Ordinal).ToArray());
            // The description comes from the model item itself, before anything is imported.
            Assert.Equal("Separador bifásico", rows.Single(r => r.Tag == "V-101").Description);
            doc.CurrentSelection.Clear();
            // SelectInModel returns how many model items it selected; clearing first proves the
            // single selected item comes from this call.
            Assert.Equal(1, DataManagerStore.SelectInModel(doc, rows.Where(r => r.Tag == "P-102")));
            Assert.Same(Host.Item(doc, "P-102"), doc.CurrentSelection.SelectedItems.Single());
        }

        [Fact]
        public void CsvImportFillsTheFoundElementsAndCountsTheRest()
        {
            var doc = Project();
            DataManagerStore.AddCustomColumn(doc, "PESO (KG)");
            // A title row sits above the real header, and the tag column is headed "TAG / NAME".
            // The first data row writes the tag in lower case with an empty description, and X-999
            // has no element. The expected [2, 1] means v-101 and P-102 were found and one row was
            // not.
            string file = Write(doc, "tabla.csv", "Listado de equipos,,,\nDisciplina,TAG / NAME,DESCRIPCIÓN,Peso (kg)\nMecánica,v-101,,1200\nMecánica,P-102,Bomba principal,300\nCivil,X-999,No existe,5\n");
            Assert.Equal(new[] { 2, 1 }, DataManagerStore.Import(doc, file));
            var row = Row(doc, "V-101");
            Assert.Equal("Mecánica", row.Discipline);
            // The empty DESCRIPCIÓN cell leaves the stored description in place instead of
            // blanking it.
            Assert.Equal("Separador bifásico", row.Description);
            Assert.Equal("1200", row["Peso (kg)"]);
            Assert.Equal("Bomba principal", Row(doc, "P-102").Description);
            // Importing a header that differs from the existing custom column only in case adds no
            // second column.
            Assert.Equal(new[] { "PESO (KG)" }, DataManagerStore.CustomColumns(doc).ToArray());
        }

        [Fact]
        public void XlsxImportMatchesByName()
        {
            var doc = Project();
            string file = Path.Combine(Path.GetDirectoryName(doc.FileName), "tabla.xlsx");
            // The namespace is the SpreadsheetML main namespace that the workbook parts declare.
            const string ns = "xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'";
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                // The third shared string is split across two rich-text runs, which the reader
                // must join into the header "Potencia (kW)".
                Entry(zip, "xl/sharedStrings.xml", "<sst " + ns + "><si><t>Disciplina</t></si><si><t>NAME</t></si><si><r><t>Potencia</t></r><r><t> (kW)</t></r></si><si><t>Mecánica</t></si><si><t>bomba de transferencia</t></si></sst>");
                // Column C is skipped, so cells must be placed by their A1 reference, not by
                // position. D2 has no type attribute and is read as the number 75, while the text
                // cells are indexes into the shared strings.
                Entry(zip, "xl/worksheets/sheet1.xml", "<worksheet " + ns + "><sheetData><row r='1'><c r='A1' t='s'><v>0</v></c><c r='B1' t='s'><v>1</v></c><c r='D1' t='s'><v>2</v></c></row>" +
                    "<row r='2'><c r='A2' t='s'><v>3</v></c><c r='B2' t='s'><v>4</v></c><c r='D2'><v>75</v></c></row></sheetData></worksheet>");
            }
            // The only NAME cell holds a description-like text, not a tag, and the import is
            // expected to match it to exactly one element.
            Assert.Equal(new[] { 1, 0 }, DataManagerStore.Import(doc, file));
            Assert.Equal("75", Row(doc, "P-102")["Potencia (kW)"]);
        }

        static void Entry(ZipArchive zip, string name, string xml)
        {
            // Disposing the writer flushes and closes the entry stream before the archive itself
            // is disposed and written.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(xml);
        }

        [Fact]
        public void TableReaderHeaderSeparatorQuotesAndMissingHeader()
        {
            var doc = Host.Open();
            // The "sep=;" line sets the separator, and "Informe;;" is a title row skipped before
            // the NAME header. The quoted cell keeps its inner semicolon, and doubled quotes
            // become one quote. A line break inside quotes stays in the value, and the all-empty
            // last row is dropped, which leaves a single row.
            var rows = ExcelTableReader.Read(Write(doc, "a.csv", "sep=;\nInforme;;\nNAME;Disciplina;Nota\n\"Bomba; principal\";Mecánica;\"dice \"\"sí\"\"\nhoy\"\n;;\n"));
            var row = rows.Single();
            Assert.Equal("Bomba; principal", row["NAME"]);
            Assert.Equal("dice \"sí\"\nhoy", row["Nota"]);
            // This header has TAG but no NAME column, which the reader treats as a missing header.
            Assert.Throws<InvalidDataException>(() => ExcelTableReader.Read(Write(doc, "b.csv", "TAG,Descripción\nV-101,Separador\n")));
        }

        [Fact]
        public void DatasheetValuesGoToTheElementOfItsTag()
        {
            var doc = Project();
            // Each entry is "text|x|y": labels sit at x 0 and their values at x 6 on the same y,
            // and the tag V-101 is alone at the top, at y 12. The Design row at y 4 carries a
            // second value at x 9.
            var texts = new[] { "V-101|0|12", "Client|0|10", "ACME Energía|6|10", "Vessel description|0|8", "Separador de prueba|6|8", "Nominal capacity|0|6", "12,5|6|6", "Design|0|4", "3500|6|4", "120|9|4" };
            // Each text becomes a TEXT item whose box starts at its point and is two units wide
            // and 0.4 high; for example, "3500|6|4" gives min "6 4 0" and max "8 4.4 0".
            string sheet = Write(doc, "hoja.dwg", "<Model>" + string.Concat(texts.Select(t => t.Split('|')).Select(t =>
                "<Item name='Text' min='" + t[1] + " " + t[2] + " 0' max='" + (int.Parse(t[1]) + 2) + " " + t[2] + ".4 0'><Category name='Elemento'><Property name='Internal Type' value='TEXT'/></Category><Category name='Texto'><Property name='Text' value='" + t[0] + "'/></Category></Item>")) + "</Model>");
            var result = DwgDatasheetReader.Read(sheet);
            Assert.Equal("V-101", result.Tag);
            // The row handed in is P-102, yet the values land on V-101, because the tag read from
            // the sheet picks the target row.
            Assert.NotNull(DataManagerStore.ApplyDatasheet(doc, result, Row(doc, "P-102")));
            var row = Row(doc, "V-101");
            Assert.Equal("Separador de prueba", row.Description);
            // English labels map to the store's Spanish column names with units. "Nominal
            // capacity" becomes "Capacidad nominal (m³)", and the decimal comma is kept as text.
            Assert.Equal("ACME Energía", row["Cliente"]);
            Assert.Equal("12,5", row["Capacidad nominal (m³)"]);
            Assert.Equal("3500", row["Presión diseño (mbarg)"]);
            // The two values on the Design row go to design pressure and then design temperature,
            // in left-to-right order.
            Assert.Equal("120", row["Temp. diseño (°C)"]);
        }

        [Fact]
        public void EditedValuesAndAddedColumnsAreStoredAndLogged()
        {
            var doc = Project();
            DataManagerStore.AddCustomColumn(doc, "Proveedor");
            DataManagerStore.AddCustomColumn(doc, "Lote");
            DataManagerStore.SetCustomValue(doc, Row(doc, "P-102").ElementId, "Proveedor", "Bombas SA");
            // Custom columns keep the order they were added in, not alphabetical order.
            Assert.Equal(new[] { "Proveedor", "Lote" }, DataManagerStore.CustomColumns(doc).ToArray());
            Assert.Equal("Bombas SA", Row(doc, "P-102")["Proveedor"]);
            string projectId;
            using (var db = DataManagerStore.Open(doc, out projectId))
            {
                // ?1 is bound to the projectId returned by Open, so only this project's entries
                // are read, and ordering by Id gives the order of the calls.
                var log = db.Query("SELECT Action,UserName FROM ChangeLog WHERE ProjectId=?1 ORDER BY Id;", projectId);
                // The selection stored by Project is logged first, and the single SetCustomValue
                // call logs one edit.
                Assert.Equal(new[] { "Agregar selección", "Agregar columna", "Agregar columna", "Editar valor" }, log.Select(x => x["Action"]).ToArray());
                Assert.Equal(Environment.UserName, log.Last()["UserName"]);
            }
        }

        [Fact]
        public void FilterHidesRowsWhoseValueIsUnchecked()
        {
            var doc = Project();
            // Estado was never added as a column, yet setting a value under it succeeds and the
            // value is filterable.
            DataManagerStore.SetCustomValue(doc, Row(doc, "V-101").ElementId, "Estado", "Montado");
            var rows = DataManagerStore.LoadRows(doc);
            var options = DataManagerStore.FilterOptions(rows, "Estado");
            // The options are the distinct values plus one entry for empty cells; the two rows
            // without a value fall under "(Vacías)".
            Assert.Equal(new[] { "(Vacías)", "Montado" }, options.Select(o => o.Display).ToArray());
            // Unchecking "Montado" hides only V-101, while rows with an empty value still pass.
            options[1].Selected = false;
            Assert.Equal(new[] { "P-102", "PT-103" }, rows.Where(r => DataManagerStore.Passes(r, "Estado", options)).Select(r => r.Tag).OrderBy(t => t).ToArray());
        }

        [Fact]
        public void LinksAreListedWithTheirElementAndRemoved()
        {
            var doc = Project();
            string file = Write(doc, "plano V-101.pdf", "%PDF");
            string linkId = DataManagerStore.AddLink(doc, Row(doc, "V-101").ElementId, file);
            // Links needs the loaded rows to turn each link's element id into the tag shown as
            // ElementName; Name is the file name without its folder.
            var link = DataManagerStore.Links(doc, DataManagerStore.LoadRows(doc)).Single();
            Assert.Equal("V-101", link.ElementName);
            Assert.Equal("plano V-101.pdf", link.Name);
            DataManagerStore.RemoveLink(doc, linkId);
            Assert.Empty(DataManagerStore.Links(doc, DataManagerStore.LoadRows(doc)));
        }

        [Fact]
        public void StatusAppliedSetsTheValueAndTheModelColour()
        {
            var doc = Project();
            // The colours are given as RGB. The second one, 40, 167, 69, is 0x28, 0xA7, 0x45,
            // which gives the "#28A745" checked below.
            DataManagerStore.AddStatus(doc, "Pendiente", "Falta inspección", System.Drawing.Color.FromArgb(220, 53, 69));
            DataManagerStore.AddStatus(doc, "Montado", "Instalado en sitio", System.Drawing.Color.FromArgb(40, 167, 69));
            // Statuses keep the order they were added in, so index 1 is "Montado".
            var status = DataManagerStore.Statuses(doc)[1];
            Assert.Equal("#28A745", status.ColorHex);
            DataManagerStore.ApplyStatus(doc, new List<DataManagerRow> { Row(doc, "PT-103") }, status);
            Assert.Equal("Montado", Row(doc, "PT-103")["Estado"]);
            // PermanentColor channels are fractions from 0 to 1, so green 167 is compared as
            // 167/255 to three decimals.
            Assert.Equal(167 / 255.0, Host.Item(doc, "PT-103").PermanentColor.G, 3);
        }

        [Fact]
        public void HiddenBaseColumnIsLeftOutOfTheReport()
        {
            var doc = Project();
            // Material stays hidden, while TAG is hidden and then shown again, so showing a column
            // must remove it from the hidden set.
            DataManagerStore.SetColumnHidden(doc, "Material", true);
            DataManagerStore.SetColumnHidden(doc, "TAG", true);
            DataManagerStore.SetColumnHidden(doc, "TAG", false);
            string file = Path.Combine(Path.GetDirectoryName(doc.FileName), "r.html");
            string projectId;
            using (var db = DataManagerStore.Open(doc, out projectId))
                DataManagerReport.Create(file, doc.Title, db.Query("SELECT * FROM Elements WHERE ProjectId=?1;", projectId), DataManagerStore.CustomColumns(doc), DataManagerStore.HiddenColumns(doc));
            string html = File.ReadAllText(file);
            Assert.DoesNotContain("<th>Material</th>", html);
            Assert.Contains("<td>V-101</td>", html);
            Assert.Contains("<th>TAG</th>", html);
        }
    }
}
