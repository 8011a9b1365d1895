/*
 * Hosts the progress dashboard for one discipline and keeps a running union of the items the user
 * picks in Navisworks. Each change of the document selection is deferred to the dispatcher, merged
 * into dashboardSelection by item id, and written back so the highlighted set grows across clicks;
 * an empty selection resets it. The view model calls RequestAssignment, which opens a single
 * modeless dialog over that same collection. A successful save clears the document selection,
 * which in turn empties the accumulated set.
 */
using Autodesk.Navisworks.Api;
using SelsaVel.Navisworks.MELSALIX.Controls;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Forms.Integration;
using Application = Autodesk.Navisworks.Api.Application;

namespace SelsaVel.Navisworks.MELSALIX.Equipment
{
    public partial class EquipmentDashboardWindow : SCWindow
    {
        private EquipmentDashboardViewModel viewModel;
        private readonly Discipline discipline;
        private EquipmentCommentDialog assignmentDialog;
        private Document activeDocument;
        /// <summary>
        /// The same instance is handed to the comment dialog, so the dialog sees items added after
        /// it opens.
        /// </summary>
        private readonly ModelItemCollection dashboardSelection = new ModelItemCollection();
        /// <summary>
        /// Ids of the items in dashboardSelection, compared case-insensitively, used to skip
        /// duplicates.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> dashboardSelectionIds = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True while this window writes the document selection, so the Changed event that write
        /// raises is ignored.
        /// </summary>
        private bool synchronizingDashboardSelection;

        public EquipmentDashboardWindow() : this(Discipline.Equipos) { }

        internal EquipmentDashboardWindow(Discipline discipline)
        {
            this.discipline = discipline;
            // Width used for positioning comes from the XAML, so it is read only after
            // InitializeComponent.
            InitializeComponent();
            Topmost = false;
            // The dashboard opens near the right edge of the work area.
            WindowStartupLocation = WindowStartupLocation.Manual;
            var screen = SystemParameters.WorkArea;
            // Example: a work area from 0 to 1920 and Width 400 give max(360, 1502) = 1502; the
            // first term keeps the window at least 360 from the left edge.
            Left = Math.Max(screen.Left + 360, screen.Right - Width - 18);
            Top = screen.Top + 72;
            viewModel = new EquipmentDashboardViewModel(discipline, RequestAssignment);
            DataContext = viewModel;
            Title = $"{viewModel.ModuleTitle} · INteghra-X BIM";
        }

        private bool RequestAssignment(int percentage)
        {
            // Only one dialog exists at a time; a second request just brings it forward.
            if (assignmentDialog != null)
            {
                assignmentDialog.Activate();
                return false;
            }

            assignmentDialog = new EquipmentCommentDialog(discipline, percentage, dashboardSelection) { Owner = this };
            // Saving needs an active document and at least one item; on success the cleared
            // selection triggers AccumulateDashboardSelection, which empties the accumulated set.
            assignmentDialog.SaveRequested += (items, comment) =>
            {
                var document = Application.ActiveDocument;
                if (document == null || items.Count == 0) return false;
                var saved = ProgressAssignment.AssignItems(discipline, percentage, comment, items);
                if (saved)
                {
                    document.CurrentSelection.Clear();
                    viewModel.Reload();
                }
                return saved;
            };
            // Resetting the field lets the next request open a new dialog.
            assignmentDialog.Closed += (s, e) => assignmentDialog = null;
            // Lets the WPF dialog receive keyboard input while shown modeless inside the Windows
            // Forms based host.
            ElementHost.EnableModelessKeyboardInterop(assignmentDialog);
            assignmentDialog.Show();
            assignmentDialog.Activate();
            // Returns false on both paths; the outcome of a save is reported through SaveRequested
            // instead.
            return false;
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            viewModel.Reload();
            activeDocument = Application.ActiveDocument;
            if (activeDocument != null)
            {
                activeDocument.CurrentSelection.Changed += SelectionChanged;
                // Seeds the accumulation with whatever is already selected when the window opens.
                AccumulateDashboardSelection();
            }
            // WindowClosed is attached here, so unsubscribing happens only for a window that
            // finished loading.
            Closed += WindowClosed;
        }

        private void SelectionChanged(object sender, EventArgs e)
        {
            // Work is queued rather than run inside the Navisworks event, and changes raised by
            // this window's own write-back are skipped.
            if (!synchronizingDashboardSelection)
                Dispatcher.BeginInvoke(new Action(AccumulateDashboardSelection));
        }

        private void AccumulateDashboardSelection()
        {
            if (activeDocument == null || synchronizingDashboardSelection) return;
            var current = new ModelItemCollection();
            current.CopyFrom(activeDocument.CurrentSelection.SelectedItems);
            // An empty selection is the reset signal: the accumulated items and ids are dropped.
            if (current.Count == 0)
            {
                dashboardSelection.Clear();
                dashboardSelectionIds.Clear();
                viewModel.Reload();
                return;
            }

            var changed = false;
            foreach (ModelItem item in current)
            {
                var id = ModelData.Id(item);
                // HashSet.Add returns false for an id already held, so each item enters the
                // collection once.
                if (dashboardSelectionIds.Add(id))
                {
                    dashboardSelection.Add(item);
                    changed = true;
                }
            }

            if (changed)
            {
                // Example: select A, then B alone; the set becomes A and B and the document
                // selection is widened to both.
                synchronizingDashboardSelection = true;
                // The finally clears the flag even if CopyFrom throws, so later selection changes
                // are still handled.
                try { activeDocument.CurrentSelection.CopyFrom(dashboardSelection); }
                finally { synchronizingDashboardSelection = false; }
            }
            viewModel.Reload();
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            // Detaching keeps the document from calling into a closed window.
            if (activeDocument != null)
                activeDocument.CurrentSelection.Changed -= SelectionChanged;
            if (assignmentDialog != null)
                assignmentDialog.Close();
        }

        private void HeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void MinimizeClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
