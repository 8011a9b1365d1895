// Stand-in for the Navisworks 2026 plug-in API (Autodesk.Navisworks.Api.Plugins), not the real
// product: the attributes, base classes and plug-in records the plug-in uses. The stand-in host in
// stubs/Roamer loads plug-ins through them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId) { Name = name; DeveloperId = developerId; }
        public string Name { get; private set; }
        public string DeveloperId { get; private set; }
        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string id) { Id = id; }
        public string Id { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RibbonLayoutAttribute : Attribute
    {
        public RibbonLayoutAttribute(string xaml) { Xaml = xaml; }
        public string Xaml { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RibbonTabAttribute : Attribute
    {
        public RibbonTabAttribute(string id) { Id = id; }
        public string Id { get; private set; }
        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StringsAttribute : Attribute
    {
        /// <summary>
        /// The file name is dropped in this stub; Navisworks reads the plug-in's display strings
        /// from the file it names.
        /// </summary>
        public StringsAttribute(string file) { }
    }

    public enum AddInLocation { AddIn }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInPluginAttribute : Attribute
    {
        public AddInPluginAttribute(AddInLocation location) { }
    }

    public abstract class Plugin { }

    public abstract class EventWatcherPlugin : Plugin
    {
        public abstract void OnLoaded();
        public abstract void OnUnloading();
    }

    public abstract class AddInPlugin : Plugin
    {
        public abstract int Execute(params string[] parameters);
    }

    public abstract class CommandHandlerPlugin : Plugin
    {
        public abstract int ExecuteCommand(string name, params string[] parameters);
        public virtual CommandState CanExecuteCommand(string name) { return new CommandState { IsVisible = true, IsEnabled = true }; }
        public virtual bool CanExecuteRibbonTab(string name) { return true; }
    }

    public class CommandState
    {
        public bool IsVisible { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsChecked { get; set; }
    }

    /// <summary>What the host knows of a loaded plug-in; its id is "Name.DeveloperId".</summary>
    public class PluginRecord
    {
        internal PluginRecord(string id) { Id = id; }
        internal string Id { get; private set; }
    }

    public class CommandHandlerPluginRecord : PluginRecord
    {
        public CommandHandlerPluginRecord(string id, IEnumerable<RibbonLayoutRecord> layouts) : base(id) { RibbonLayoutRecords = layouts.ToList(); }
        public IList<RibbonLayoutRecord> RibbonLayoutRecords { get; private set; }
    }

    public class RibbonLayoutRecord
    {
        public RibbonLayoutRecord(string xaml) { Xaml = xaml; }
        public string Xaml { get; private set; }
    }

    public class PluginRecordCollection
    {
        readonly List<PluginRecord> records = new List<PluginRecord>();
        public void Add(PluginRecord record) { records.Add(record); }
        public PluginRecord FindPlugin(string id) { return records.FirstOrDefault(r => r.Id == id); }
    }
}
