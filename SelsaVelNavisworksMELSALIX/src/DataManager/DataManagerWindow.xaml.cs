/*
 * Shows the active document's elements in a grid with a single-column value filter, file links and
 * statuses, and turns every button into one DataManagerStore call. The window holds three things:
 * the document captured at construction, the full row list from the last reload, and the filter
 * options for the chosen column. Any action that changes stored data ends with Reload, which
 * rereads everything and rebuilds the grid. ApplyFilter only decides which of the already loaded
 * rows the grid shows. Store actions pass through Run, which refuses to act without a document and
 * turns any exception into a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Navisworks.Api;
using Microsoft.Win32;
using SelsaVel.Navisworks.MELSALIX.Controls;

namespace SelsaVel.Navisworks.MELSALIX.DataManager
{
    /// <summary>
    /// The project's element table over its SQLite database. All data work goes through
    /// DataManagerStore; this window only shows it and passes on the user's choices.
    /// </summary>
    public partial class DataManagerWindow : SCWindow
    {
        /// <summary>
        /// Set only in the constructor, so a document opened later is not seen by this window; when
        /// it is null, loading only writes a prompt and Run refuses every action.
        /// </summary>
        private readonly Document document;
        /// <summary>
        /// The unfiltered rows from the last Reload; ApplyFilter, FilterColumnChanged and the links
        /// always start from this list, never from what the grid currently shows.
        /// </summary>
        private List<DataManagerRow> rows = new List<DataManagerRow>();
        /// <summary>
        /// Options for the current filter column, built from rows. An empty list turns filtering
        /// off. The same list is FilterList's item source, so FilterOptionClick only needs to rerun
        /// ApplyFilter.
        /// </summary>
        private List<FilterValueOption> filter = new List<FilterValueOption>();

        public DataManagerWindow()
        {
            document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            InitializeComponent();
            ShowActivated = true;
            // Lists every base column label, hidden or not, so ToggleColumnClick can show a hidden
            // column again.
            BaseColumnBox.ItemsSource = DataManagerReport.BaseColumns.Select(x => x.Key).ToList();
            // Selecting the first label gives the toggle button a column to act on from the start.
            BaseColumnBox.SelectedIndex = 0;
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // With no document nothing is loaded; the grid stays empty and only the status line
            // asks for a project.
            if (document == null) { StatusText.Text = "Abra un proyecto de Navisworks."; return; }
            Reload();
        }

        /// <summary>
        /// Rebuilds the columns (visible base columns, then one per custom column bound through the
        /// row's indexer), the rows, the filter choices, the links and the statuses.
        /// </summary>
        private void Reload()
        {
            rows = DataManagerStore.LoadRows(document);
            HashSet<string> hidden = DataManagerStore.HiddenColumns(document);
            List<string> custom = DataManagerStore.CustomColumns(document);
            // Columns are rebuilt on every call because the hidden and custom column sets may have
            // changed since the last one.
            ElementsGrid.Columns.Clear();
            // Base columns are read-only and bound by the property path in the BaseColumns value;
            // labels in the hidden set are skipped, while custom columns are always shown.
            foreach (KeyValuePair<string, string> c in DataManagerReport.BaseColumns)
                if (!hidden.Contains(c.Key)) ElementsGrid.Columns.Add(new DataGridTextColumn { Header = c.Key, Binding = new Binding(c.Value), IsReadOnly = true });
            // Custom columns bind through the row indexer, so a column named Notes binds to the
            // path [Notes]. These are the only editable columns, and CellEditEnding uses the
            // header text as the same key.
            foreach (string c in custom) ElementsGrid.Columns.Add(new DataGridTextColumn { Header = c, Binding = new Binding("[" + c + "]") });
            // The chosen filter column is remembered before the list is replaced. It is selected
            // again only if it still exists; otherwise the selection stays empty and filtering
            // stops.
            string chosen = FilterColumnBox.SelectedItem as string;
            FilterColumnBox.ItemsSource = DataManagerReport.BaseColumns.Select(x => x.Key).Concat(custom).ToList();
            if (chosen != null) FilterColumnBox.SelectedItem = chosen;
            // Runs after rows and the filter column are set, so the grid shows the newly loaded
            // rows under the current filter.
            ApplyFilter();
            // Links are resolved against the rows just loaded, so this call must come after
            // LoadRows.
            LinkList.ItemsSource = DataManagerStore.Links(document, rows);
            StatusList.ItemsSource = DataManagerStore.Statuses(document);
        }

        private void ApplyFilter()
        {
            string column = FilterColumnBox.SelectedItem as string;
            // With no column or no options, the grid gets the rows list itself. Otherwise it gets
            // a new list of the rows that Passes accepts for that column and those options.
            ElementsGrid.ItemsSource = column == null || filter.Count == 0 ? rows : rows.Where(r => DataManagerStore.Passes(r, column, filter)).ToList();
            // The count is always the unfiltered total: with 120 rows and 15 passing, the line
            // still reads 120. Because every Reload ends here, a handler that wants its own
            // message must set it after Reload.
            StatusText.Text = rows.Count + " elemento(s) · Base: " + DataManagerReport.DatabasePath(document);
        }

        private void FilterColumnChanged(object sender, SelectionChangedEventArgs e)
        {
            string column = FilterColumnBox.SelectedItem as string;
            // Options are built from all rows, not only the ones passing the old filter, and the
            // previous options are discarded; a cleared selection gives an empty list and so no
            // filtering.
            filter = column == null ? new List<FilterValueOption>() : DataManagerStore.FilterOptions(rows, column);
            FilterList.ItemsSource = filter;
            ApplyFilter();
        }

        private void FilterOptionClick(object sender, RoutedEventArgs e) { ApplyFilter(); }

        /// <summary>
        /// Follows the grid's selection; items that are not DataManagerRow are dropped by OfType,
        /// so the result may be empty.
        /// </summary>
        private List<DataManagerRow> SelectedRows() { return ElementsGrid.SelectedItems.OfType<DataManagerRow>().ToList(); }

        private void Run(Action action)
        {
            // Without a document the action never runs; only a message is shown.
            if (document == null) { MessageBox.Show("Abra un proyecto de Navisworks.", "PrisaVia-X Data Manager"); return; }
            // Any exception from the action, including one thrown by Reload inside it, is caught
            // and its message shown, so the window stays open in whatever state the action had
            // reached.
            try { action(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "PrisaVia-X Data Manager"); }
        }

        private void AddSelectionClick(object sender, RoutedEventArgs e)
        {
            // Reload comes before the status text because Reload, through ApplyFilter, overwrites
            // StatusText.
            Run(() => { int count = DataManagerStore.AddSelection(document); Reload(); StatusText.Text = count + " elemento(s) agregados desde la selección."; });
        }

        private void SelectInModelClick(object sender, RoutedEventArgs e)
        {
            // Nothing is reloaded here, so the grid keeps its rows, filter and selection.
            Run(() => { int count = DataManagerStore.SelectInModel(document, SelectedRows()); StatusText.Text = count + " elemento(s) seleccionados en el modelo."; });
        }

        private void ImportClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog { Title = "Importar tabla", Filter = "Excel o CSV (*.xlsx;*.csv)|*.xlsx;*.csv" };
            // The dialog comes before Run, so a file can be chosen even without a document; Run
            // then refuses.
            if (dialog.ShowDialog() != true) return;
            // Import gives two counts: result[0] rows that found their element and result[1] rows
            // that did not, so 40 and 3 show as 40 found and 3 without element.
            Run(() => { int[] result = DataManagerStore.Import(document, dialog.FileName); Reload(); StatusText.Text = result[0] + " fila(s) encontraron su elemento · " + result[1] + " sin elemento."; });
        }

        private void DatasheetClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog { Title = "Leer hoja de datos DWG", Filter = "DWG (*.dwg)|*.dwg|Todos (*.*)|*.*" };
            if (dialog.ShowDialog() != true) return;
            Run(() =>
            {
                DwgDatasheetResult sheet = DwgDatasheetReader.Read(dialog.FileName);
                // The first selected row, or null when none is selected, is passed on; a null id
                // means the sheet was not applied.
                string id = DataManagerStore.ApplyDatasheet(document, sheet, SelectedRows().FirstOrDefault());
                // Returns before Reload, so the grid and status line stay as they were.
                if (id == null) { MessageBox.Show("No hay un elemento con el TAG " + sheet.Tag + ". Seleccione una fila.", "PrisaVia-X Data Manager"); return; }
                Reload(); StatusText.Text = sheet.ValueCount + " valor(es) leídos de la hoja de datos.";
            });
        }

        private void AddColumnClick(object sender, RoutedEventArgs e)
        {
            string name = NewColumnBox.Text.Trim();
            // Blank or whitespace-only names are ignored without a message.
            if (name.Length == 0) return;
            // The box is cleared only after AddCustomColumn succeeds, so a name that fails stays
            // in the box for correction.
            Run(() => { DataManagerStore.AddCustomColumn(document, name); NewColumnBox.Text = ""; Reload(); });
        }

        private void ToggleColumnClick(object sender, RoutedEventArgs e)
        {
            string label = BaseColumnBox.SelectedItem as string;
            if (label == null) return;
            // Reads the hidden set fresh from the store and flips it for this label: a hidden
            // column is shown and a shown one hidden.
            Run(() => { DataManagerStore.SetColumnHidden(document, label, !DataManagerStore.HiddenColumns(document).Contains(label)); Reload(); });
        }

        /// <summary>
        /// Only custom columns are editable; the edited text is stored as soon as the cell commits.
        /// </summary>
        private void CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            DataManagerRow row = e.Row.Item as DataManagerRow;
            TextBox box = e.EditingElement as TextBox;
            // Cancelled edits, or an editor that is not a TextBox, store nothing; base columns are
            // read-only, so only custom columns reach this point.
            if (e.EditAction != DataGridEditAction.Commit || row == null || box == null) return;
            string column = Convert.ToString(e.Column.Header);
            // The store is written before the row, so if SetCustomValue throws, the row's indexer
            // keeps its old value.
            Run(() => { DataManagerStore.SetCustomValue(document, row.ElementId, column, box.Text); row[column] = box.Text; });
        }

        private void AddLinkClick(object sender, RoutedEventArgs e)
        {
            DataManagerRow row = SelectedRows().FirstOrDefault();
            // The check comes before the dialog, and only the first selected row gets the link
            // even when several are selected.
            if (row == null) { MessageBox.Show("Seleccione un elemento.", "PrisaVia-X Data Manager"); return; }
            OpenFileDialog dialog = new OpenFileDialog { Title = "Vincular archivo" };
            if (dialog.ShowDialog() != true) return;
            Run(() => { DataManagerStore.AddLink(document, row.ElementId, dialog.FileName); Reload(); });
        }

        private void OpenLinkClick(object sender, RoutedEventArgs e)
        {
            DataLinkRow link = LinkList.SelectedItem as DataLinkRow;
            if (link == null) return;
            // A moved or deleted file gets a message naming its path instead of a launch error.
            if (!File.Exists(link.FilePath)) { MessageBox.Show("No se encontró el archivo: " + link.FilePath, "PrisaVia-X Data Manager"); return; }
            // UseShellExecute opens the file with the program Windows associates with its type.
            Run(() => Process.Start(new ProcessStartInfo(link.FilePath) { UseShellExecute = true }));
        }

        private void RemoveLinkClick(object sender, RoutedEventArgs e)
        {
            DataLinkRow link = LinkList.SelectedItem as DataLinkRow;
            if (link != null) Run(() => { DataManagerStore.RemoveLink(document, link.LinkId); Reload(); });
        }

        private void AddStatusClick(object sender, RoutedEventArgs e)
        {
            string name = StatusNameBox.Text.Trim();
            if (name.Length == 0) return;
            // The colour text goes through ColorTranslator.FromHtml, so "#FF8800" or a known
            // colour name such as "Red" works. Text it cannot parse throws inside Run and is shown
            // as a message, and the boxes keep what was typed. The colour box itself is never
            // cleared.
            Run(() => { DataManagerStore.AddStatus(document, name, StatusTextBox.Text.Trim(), System.Drawing.ColorTranslator.FromHtml(StatusColorBox.Text.Trim())); StatusNameBox.Text = ""; StatusTextBox.Text = ""; Reload(); });
        }

        private void RemoveStatusClick(object sender, RoutedEventArgs e)
        {
            DataStatusRow status = StatusList.SelectedItem as DataStatusRow;
            if (status != null) Run(() => { DataManagerStore.RemoveStatus(document, status.StatusId); Reload(); });
        }

        private void ApplyStatusClick(object sender, RoutedEventArgs e)
        {
            DataStatusRow status = StatusList.SelectedItem as DataStatusRow;
            List<DataManagerRow> selected = SelectedRows();
            // A status and at least one row are both required before Run; all selected rows get
            // the status in one store call.
            if (status == null || selected.Count == 0) { MessageBox.Show("Seleccione un estado y una o varias filas.", "PrisaVia-X Data Manager"); return; }
            Run(() => { DataManagerStore.ApplyStatus(document, selected, status); Reload(); });
        }

        private void CloseClick(object sender, RoutedEventArgs e) { Close(); }
    }
}
