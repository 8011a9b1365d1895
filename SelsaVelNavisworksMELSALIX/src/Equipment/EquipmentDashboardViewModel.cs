/*
 * Builds the data behind one discipline's progress dashboard. The constructor takes the levels and
 * colours from ProgressStore and builds one EquipmentStatusViewModel per level. Each of those
 * holds a command that passes its level to the requestAssignment callback. The other commands hand
 * work to ModuleActions, and some of them reload afterwards. Reload reads the stored records and
 * recomputes every count, the average, the latest update and a selection summary from the active
 * Navisworks document. Each property raises PropertyChanged only when its value really changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Controls;

namespace SelsaVel.Navisworks.MELSALIX.Equipment {
    /// <summary>
    /// With no predicate the command is always enabled. CanExecuteChanged is tied to
    /// CommandManager.RequerySuggested, so WPF re-queries it on its own.
    /// </summary>
    internal sealed class SCRelayCommand : ICommand {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;
        internal SCRelayCommand(Action<object> execute, Predicate<object> canExecute = null) { this.execute = execute; this.canExecute = canExecute; }
        public bool CanExecute(object parameter) { return canExecute == null || canExecute(parameter); }
        /// <summary>
        /// Execute does not check canExecute itself. It depends on the caller, such as a WPF
        /// command source, having asked CanExecute first.
        /// </summary>
        public void Execute(object parameter) { execute(parameter); }
        public event EventHandler CanExecuteChanged { add { CommandManager.RequerySuggested += value; } remove { CommandManager.RequerySuggested -= value; } }
    }

    /// <summary>
    /// One status tile per progress level. Only Count can change after construction and raise
    /// PropertyChanged. The other properties stay as the constructor set them.
    /// </summary>
    internal sealed class EquipmentStatusViewModel : System.ComponentModel.INotifyPropertyChanged {
        private int count;
        internal EquipmentStatusViewModel(int percentage, string unitLabel, System.Drawing.Color color, Geometry iconData, ImageSource iconSource, ICommand command) {
            // Alpha is dropped, so the brush is always opaque.
            Percentage = percentage; UnitLabel = unitLabel; StatusBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(color.R, color.G, color.B)); IconData = iconData; IconSource = iconSource; AssignCommand = command;
        }
        public int Percentage { get; private set; }
        public System.Windows.Media.Brush StatusBrush { get; private set; }
        public Geometry IconData { get; private set; }
        public ImageSource IconSource { get; private set; }
        public ICommand AssignCommand { get; private set; }
        public string UnitLabel { get; private set; }
        /// <summary>
        /// Setting the same count again raises no notification, so repeated Reload calls with
        /// unchanged data cause no rebinding.
        /// </summary>
        public int Count { get { return count; } set { if (count == value) return; count = value; OnChanged("Count"); } }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local first, so a subscriber leaving between the null check
        /// and the call cannot cause a null call.
        /// </summary>
        private void OnChanged(string name) { var handler = PropertyChanged; if (handler != null) handler(this, new System.ComponentModel.PropertyChangedEventArgs(name)); }
    }

    internal sealed class EquipmentDashboardViewModel : System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// Gets the chosen level and returns whether the assignment took place. Only a true result
        /// leads to a Reload.
        /// </summary>
        private readonly Func<int, bool> requestAssignment;
        private readonly Discipline discipline;
        internal EquipmentDashboardViewModel(Discipline discipline, Func<int, bool> requestAssignment) {
            this.discipline = discipline; this.requestAssignment = requestAssignment;
            // Any discipline not named gets "equipos", as in the icon fallback. BrandLogo is null
            // when the logo file is missing or cannot be read.
            ModuleTitle = ModuleInfo.Title(discipline); UnitLabel = discipline == Discipline.Tuberias ? "tuberías" : discipline == Discipline.Instrumentos ? "instrumentos" : discipline == Discipline.Estructuras ? "estructuras" : discipline == Discipline.Civil ? "elementos civiles" : "equipos"; HeaderIcon = DashboardIcons.Header(discipline); BrandLogo = DashboardIcons.BrandLogo();
            // Indexed by each level below, so it must have an entry for every value in
            // ProgressStore.Levels.
            var colors = ProgressStore.LoadColors(discipline);
            // One status per progress level. Each command captures its own level for Assign.
            Statuses = ProgressStore.Levels.Select(level => new EquipmentStatusViewModel(level, UnitLabel, colors[level], DashboardIcons.For(discipline, level), DashboardIcons.Source(discipline, level), new SCRelayCommand(_ => Assign(level)))).ToList();
            VisualizeCommand = new SCRelayCommand(_ => ModuleActions.Visualize(discipline));
            HistoryCommand = new SCRelayCommand(_ => ModuleActions.ShowHistory(discipline));
            // Reload recomputes counts and texts only. The StatusBrush of each status keeps the
            // colour read when this constructor ran.
            RefreshColorsCommand = new SCRelayCommand(_ => { ModuleActions.Refresh(discipline); Reload(); });
            ExportCommand = new SCRelayCommand(_ => ModuleActions.Export(discipline));
            ConfigureColorsCommand = new SCRelayCommand(_ => { ModuleActions.ConfigureColors(discipline); Reload(); });
            // Reload must run after Statuses is built, because it writes each status's Count.
            ReloadCommand = new SCRelayCommand(_ => Reload()); Reload();
        }
        public System.Collections.Generic.IList<EquipmentStatusViewModel> Statuses { get; private set; }
        public string ModuleTitle { get; private set; }
        public string UnitLabel { get; private set; }
        public Geometry HeaderIcon { get; private set; }
        public ImageSource BrandLogo { get; private set; }
        public ICommand VisualizeCommand { get; private set; }
        public ICommand HistoryCommand { get; private set; }
        public ICommand RefreshColorsCommand { get; private set; }
        public ICommand ExportCommand { get; private set; }
        public ICommand ConfigureColorsCommand { get; private set; }
        public ICommand ReloadCommand { get; private set; }
        /// <summary>
        /// Total, Completed and Pending go through Set, so a count that has not changed raises
        /// nothing.
        /// </summary>
        private int total; public int Total { get { return total; } private set { Set(ref total, value, "Total"); } }
        private int completed; public int Completed { get { return completed; } private set { Set(ref completed, value, "Completed"); } }
        /// <summary>
        /// Completed needs exactly 100 and Pending needs less than 100. A record at 120 is counted
        /// in Total but in neither of the other two.
        /// </summary>
        private int pending; public int Pending { get { return pending; } private set { Set(ref pending, value, "Pending"); } }
        /// <summary>
        /// Changes under 0.01 are ignored. OverallText is raised too because it is derived from
        /// Overall.
        /// </summary>
        private double overall; public double Overall { get { return overall; } private set { if (Math.Abs(overall-value)<.01) return; overall = value; OnChanged("Overall"); OnChanged("OverallText"); } }
        /// <summary>
        /// Rounded to a whole number, so 66.67 shows as "67%".
        /// </summary>
        public string OverallText { get { return Overall.ToString("0") + "%"; } }
        private string lastUpdated; public string LastUpdated { get { return lastUpdated; } private set { Set(ref lastUpdated, value, "LastUpdated"); } }
        private string lastUser; public string LastUser { get { return lastUser; } private set { Set(ref lastUser, value, "LastUser"); } }
        private string selectedSummary; public string SelectedSummary { get { return selectedSummary; } private set { Set(ref selectedSummary, value, "SelectedSummary"); } }
        /// <summary>
        /// Total number of history entries across all records, not the number of records that have
        /// history.
        /// </summary>
        private int changes; public int Changes { get { return changes; } private set { Set(ref changes, value, "Changes"); } }

        /// <summary>
        /// Example: records at 100, 50 and 50 give Total 3, Completed 1, Pending 2 and Overall
        /// 66.67, shown as "67%". Only the level-50 and level-100 statuses then get non-zero
        /// counts, if those levels exist.
        /// </summary>
        internal void Reload() {
            var records = ProgressStore.Load(discipline, true);
            var all = records.Values.ToList();
            Total = all.Count;
            // Only exactly 100 counts as completed.
            Completed = all.Count(x => x.Progress == 100);
            Pending = all.Count(x => x.Progress < 100);
            Changes = all.Sum(x => x.History.Count);
            // Guarded because Average throws on an empty sequence.
            Overall = all.Count == 0 ? 0 : all.Average(x => x.Progress);
            // OrderByDescending is stable, so if several records share the newest timestamp, the
            // first of them in dictionary order gives both the date and the user.
            var latest = all.OrderByDescending(x => x.Updated).FirstOrDefault();
            // A record whose timestamp is DateTime.MinValue is shown as having no records.
            LastUpdated = latest == null || latest.Updated == DateTime.MinValue ? "Sin registros" : latest.Updated.ToString("dd/MM/yyyy  HH:mm");
            // LastUser comes from the same latest record as LastUpdated. A blank user gives "Sin
            // registros" even when the date is shown.
            LastUser = latest == null || String.IsNullOrWhiteSpace(latest.User) ? "Sin registros" : latest.User;
            // A record is counted under a status only when its Progress equals that level exactly.
            foreach (var status in Statuses) status.Count = all.Count(x => x.Progress == status.Percentage);
            // The selection is read only during Reload. SelectedSummary does not follow later
            // selection changes until something calls Reload again.
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Falls back to 0 when no document is open.
            var count = doc == null ? 0 : doc.CurrentSelection.SelectedItems.Count;
            var noun = discipline == Discipline.Tuberias ? "tubería seleccionada" : discipline == Discipline.Instrumentos ? "instrumento seleccionado" : discipline == Discipline.Estructuras ? "estructura seleccionada" : discipline == Discipline.Civil ? "elemento civil seleccionado" : "equipo seleccionado";
            // The singular noun is used only for exactly one item, so 0 gives "0 elementos
            // seleccionados".
            SelectedSummary = count == 1 ? "1 " + noun : count + " elementos seleccionados";
        }
        /// <summary>
        /// Counts are reloaded only when the assignment reports success.
        /// </summary>
        private void Assign(int percentage) { if (requestAssignment(percentage)) Reload(); }
        /// <summary>
        /// Raises PropertyChanged only when the value differs by default equality.
        /// </summary>
        private void Set<T>(ref T field, T value, string name) { if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return; field = value; OnChanged(name); }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local before invoking, as in the status tile, so a concurrent
        /// unsubscribe cannot leave a null call.
        /// </summary>
        private void OnChanged(string name) { var handler = PropertyChanged; if (handler != null) handler(this, new System.ComponentModel.PropertyChangedEventArgs(name)); }
    }
}
