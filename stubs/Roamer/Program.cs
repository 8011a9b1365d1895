// Stand-in for the Navisworks host program (Roamer.exe), not the real product. It does the host's
// part and no more: opens the model named on the command line as the active document, loads the
// [Plugin] classes of WelmeLioTrial.dll beside it, offers one button per add-in and per declared
// command, shows the model's items as the selection tree with the first selected item's
// properties, and pumps WPF's Dispatcher from its WinForms loop so DispatcherTimer ticks arrive.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Autodesk.Windows;

static class Roamer
{
    [STAThread]
    static void Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        var doc = new Document();
        if (args.Length > 0 && !doc.TryOpenFile(args[0])) { MessageBox.Show("No se pudo abrir el modelo: " + args[0], "Roamer"); return; }
        Autodesk.Navisworks.Api.Application.ActiveDocument = doc;
        using (var form = new HostForm(doc)) System.Windows.Forms.Application.Run(form);
    }

    /// <summary>Mono cannot load the plug-in's WPF types; the types it did load are used.</summary>
    static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
    }

    sealed class HostForm : Form
    {
        readonly Document doc;
        readonly ListBox tree = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended, IntegralHeight = false };
        readonly TextBox properties = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
        readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        readonly List<ModelItem> items = new List<ModelItem>();
        readonly List<EventWatcherPlugin> watchers = new List<EventWatcherPlugin>();
        bool syncing;

        internal HostForm(Document doc)
        {
            this.doc = doc;
            Text = "Roamer (stand-in) · " + (doc.Title.Length == 0 ? "sin modelo" : doc.Title); Width = 1100; Height = 700;
            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(tree); split.Panel2.Controls.Add(properties);
            Controls.Add(split); Controls.Add(buttons); split.SplitterDistance = 420;
            foreach (ModelItem root in doc.Models.RootItems) Add(root, 0);
            tree.SelectedIndexChanged += (s, e) => { if (syncing) return; syncing = true; try { doc.CurrentSelection.CopyFrom(tree.SelectedIndices.Cast<int>().Select(i => items[i])); } finally { syncing = false; } };
            doc.CurrentSelection.Changed += (s, e) => { if (!syncing) BeginInvoke(new Action(ShowSelection)); };
            LoadPlugins();
            // Pumps WPF's Dispatcher on each tick, and keeps the properties box current.
            var pump = new Timer { Interval = 100 };
            int ticks = 0;
            pump.Tick += (s, e) => { PumpDispatcher(); if (++ticks % 10 == 0) ShowProperties(); };
            pump.Start();
            FormClosed += (s, e) => { pump.Stop(); foreach (var w in watchers) w.OnUnloading(); };
        }

        void Add(ModelItem item, int depth)
        {
            items.Add(item); tree.Items.Add(new string(' ', depth * 3) + item.DisplayName);
            foreach (ModelItem child in item.Children) Add(child, depth + 1);
        }

        static void PumpDispatcher()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }

        void LoadPlugins()
        {
            // Only the one assembly of this fixed name beside the executable is searched, whereas
            // Navisworks finds plug-ins under its Plugins folder, each assembly in a subfolder of
            // the same name.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelmeLioTrial.dll");
            foreach (Type type in LoadableTypes(Assembly.LoadFrom(file)).Where(t => !t.IsAbstract))
            {
                var plugin = type.GetCustomAttribute<PluginAttribute>();
                if (plugin == null) continue;
                string id = plugin.Name + "." + plugin.DeveloperId;
                if (typeof(EventWatcherPlugin).IsAssignableFrom(type)) { var w = (EventWatcherPlugin)Activator.CreateInstance(type); watchers.Add(w); }
                else if (typeof(AddInPlugin).IsAssignableFrom(type)) { var a = (AddInPlugin)Activator.CreateInstance(type); Button(plugin.DisplayName ?? id, () => a.Execute()); }
                else if (typeof(CommandHandlerPlugin).IsAssignableFrom(type))
                {
                    var handler = (CommandHandlerPlugin)Activator.CreateInstance(type);
                    var layout = type.GetCustomAttribute<RibbonLayoutAttribute>();
                    Autodesk.Navisworks.Api.Application.Plugins.Add(new CommandHandlerPluginRecord(id, layout == null ? new RibbonLayoutRecord[0] : new[] { new RibbonLayoutRecord(layout.Xaml) }));
                    if (ComponentManager.Ribbon == null) ComponentManager.Ribbon = new RibbonControl();
                    foreach (var tab in type.GetCustomAttributes<RibbonTabAttribute>()) ComponentManager.Ribbon.Tabs.Add(new RibbonTab { Id = id + "." + tab.Id, Title = tab.DisplayName, IsVisible = true });
                    // Each command becomes a plain button labelled with its Id, and the ribbon
                    // XAML is only recorded, not laid out; Navisworks places commands on its
                    // ribbon from that layout and shows their display names.
                    foreach (var command in type.GetCustomAttributes<CommandAttribute>()) { string name = command.Id; Button(name, () => handler.ExecuteCommand(name)); }
                }
            }
            foreach (var w in watchers) w.OnLoaded();
        }

        /// <summary>An error from the plug-in is shown, not swallowed.</summary>
        void Button(string text, Action action)
        {
            var b = new System.Windows.Forms.Button { Text = text, AutoSize = true };
            b.Click += (s, e) => { try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.ToString(), text); } ShowProperties(); };
            buttons.Controls.Add(b);
        }

        void ShowSelection()
        {
            syncing = true;
            try { tree.ClearSelected(); foreach (ModelItem item in doc.CurrentSelection.SelectedItems) { int i = items.IndexOf(item); if (i >= 0) tree.SetSelected(i, true); } }
            finally { syncing = false; }
            ShowProperties();
        }

        void ShowProperties()
        {
            ModelItem item = doc.CurrentSelection.SelectedItems.FirstOrDefault();
            var text = new StringBuilder();
            if (item != null)
            {
                text.AppendLine(item.DisplayName + (item.InstanceGuid == Guid.Empty ? "" : "  {" + item.InstanceGuid + "}"));
                if (item.PermanentColor != null) text.AppendLine("Color: " + Math.Round(item.PermanentColor.R * 255) + ", " + Math.Round(item.PermanentColor.G * 255) + ", " + Math.Round(item.PermanentColor.B * 255));
                foreach (PropertyCategory category in item.PropertyCategories)
                {
                    text.AppendLine().AppendLine("[" + category.DisplayName + "]");
                    foreach (DataProperty p in category.Properties) text.AppendLine("  " + p.DisplayName + ": " + p.Value.ToDisplayString().Replace(Environment.NewLine, Environment.NewLine + "    "));
                }
            }
            string value = text.ToString();
            if (properties.Text != value) properties.Text = value;
        }
    }
}
