// Stand-in for the Navisworks 2026 API (Autodesk.Navisworks.Api), not the real product: a plain
// in-memory document model with only the members the plug-in calls. A model is read from the
// stand-in's own small XML format (see README.md); nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Navisworks.Api.DocumentParts;

namespace Autodesk.Navisworks.Api
{
    /// <summary>The host's application object. The host sets ActiveDocument; setting it raises ActiveDocumentChanged.</summary>
    public static class Application
    {
        static Document active;
        public static Document ActiveDocument { get { return active; } set { active = value; var h = ActiveDocumentChanged; if (h != null) h(null, EventArgs.Empty); } }
        public static event EventHandler<EventArgs> ActiveDocumentChanged;
        public static readonly Plugins.PluginRecordCollection Plugins = new Plugins.PluginRecordCollection();
    }

    public class Document
    {
        public Document()
        {
            Models = new DocumentModels(); CurrentSelection = new DocumentCurrentSelection(); CurrentViewpoint = new DocumentCurrentViewpoint();
            SavedViewpoints = new DocumentSavedViewpoints(this); ActiveView = new View(); FileName = ""; Title = "";
        }
        public string FileName { get; private set; }
        public string Title { get; private set; }
        public DocumentModels Models { get; private set; }
        public DocumentCurrentSelection CurrentSelection { get; private set; }
        public DocumentCurrentViewpoint CurrentViewpoint { get; private set; }
        public DocumentSavedViewpoints SavedViewpoints { get; private set; }
        public View ActiveView { get; private set; }

        /// <summary>Reads a model file of the stand-in's XML format, whatever its extension.</summary>
        public bool TryOpenFile(string file)
        {
            try
            {
                XElement root = XElement.Load(file);
                var model = new Model(Path.GetFullPath(file));
                foreach (XElement x in root.Elements("Item")) model.RootItem.AddChild(Read(x));
                Models.Add(model); FileName = Path.GetFullPath(file); Title = Path.GetFileName(file);
                return true;
            }
            catch (Exception) { return false; }
        }

        static ModelItem Read(XElement x)
        {
            var item = new ModelItem((string)x.Attribute("name") ?? "");
            Guid g; if (Guid.TryParse((string)x.Attribute("guid") ?? "", out g)) item.InstanceGuid = g;
            string min = (string)x.Attribute("min"), max = (string)x.Attribute("max");
            if (min != null && max != null) item.OwnBox = new BoundingBox3D(Point(min), Point(max));
            foreach (XElement c in x.Elements("Category"))
            {
                var cat = new PropertyCategory((string)c.Attribute("name") ?? "");
                foreach (XElement p in c.Elements("Property")) cat.Add(new DataProperty((string)p.Attribute("name") ?? "", (string)p.Attribute("name") ?? "", new VariantData((string)p.Attribute("value") ?? p.Value)));
                item.Categories.Add(cat);
            }
            foreach (XElement child in x.Elements("Item")) item.AddChild(Read(child));
            return item;
        }

        static Point3D Point(string text)
        {
            double[] v = text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Point3D(v[0], v[1], v[2]);
        }
    }

    public class Model
    {
        internal Model(string fileName) { RootItem = new ModelItem(Path.GetFileName(fileName)); }
        public ModelItem RootItem { get; private set; }
    }

    public class ModelItem
    {
        readonly List<ModelItem> children = new List<ModelItem>();
        internal readonly List<PropertyCategory> Categories = new List<PropertyCategory>();
        /// <summary>The user-defined property tabs written through the COM bridge, in order.</summary>
        internal readonly List<PropertyCategory> UserTabs = new List<PropertyCategory>();
        internal BoundingBox3D OwnBox;
        internal ModelItem(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; private set; }
        public Guid InstanceGuid { get; internal set; }
        internal ModelItem Parent { get; private set; }
        public IEnumerable<ModelItem> Children { get { return children; } }
        public IEnumerable<PropertyCategory> PropertyCategories { get { return Categories.Concat(UserTabs); } }
        /// <summary>Colour overrides as the document keeps them; null when none.</summary>
        public Color PermanentColor { get; internal set; }
        internal Color TemporaryColor { get; set; }
        internal void AddChild(ModelItem child) { child.Parent = this; children.Add(child); }
        public IEnumerable<ModelItem> AncestorsAndSelf { get { for (ModelItem i = this; i != null; i = i.Parent) yield return i; } }
        public IEnumerable<ModelItem> DescendantsAndSelf { get { yield return this; foreach (ModelItem c in children) foreach (ModelItem d in c.DescendantsAndSelf) yield return d; } }
        /// <summary>The item's own box, else the union of its children's boxes.</summary>
        public BoundingBox3D BoundingBox() { return OwnBox ?? BoundingBox3D.Union(children.Select(c => c.BoundingBox())); }
    }

    public class ModelItemCollection : IEnumerable<ModelItem>
    {
        readonly List<ModelItem> items = new List<ModelItem>();
        public int Count { get { return items.Count; } }
        public ModelItem this[int index] { get { return items[index]; } }
        public void Add(ModelItem item) { items.Add(item); }
        public void CopyFrom(IEnumerable<ModelItem> range) { var copy = range.ToList(); items.Clear(); items.AddRange(copy); }
        public void Clear() { items.Clear(); }
        /// <summary>
        /// ignoreHidden is ignored in this stub, so every item's box counts; in the Navisworks API,
        /// passing true leaves hidden items out.
        /// </summary>
        public BoundingBox3D BoundingBox(bool ignoreHidden) { return BoundingBox3D.Union(items.Select(i => i.BoundingBox())); }
        public IEnumerator<ModelItem> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class PropertyCategory
    {
        readonly List<DataProperty> properties = new List<DataProperty>();
        internal PropertyCategory(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; private set; }
        public IEnumerable<DataProperty> Properties { get { return properties; } }
        internal void Add(DataProperty p) { properties.Add(p); }
    }

    public class DataProperty
    {
        internal DataProperty(string name, string displayName, VariantData value) { Name = name; DisplayName = displayName; Value = value; }
        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public VariantData Value { get; private set; }
    }

    public class VariantData
    {
        readonly string text;
        internal VariantData(string text) { this.text = text ?? ""; }
        public string ToDisplayString() { return text; }
    }

    public class Point3D
    {
        internal Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; private set; }
        public double Y { get; private set; }
        internal double Z { get; private set; }
    }

    public class BoundingBox3D
    {
        internal BoundingBox3D(Point3D min, Point3D max) { Min = min; Max = max; }
        internal Point3D Min { get; private set; }
        public Point3D Max { get; private set; }
        public Point3D Center { get { return new Point3D((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2); } }
        internal static BoundingBox3D Union(IEnumerable<BoundingBox3D> boxes)
        {
            var list = boxes.Where(b => b != null).ToList();
            if (list.Count == 0) return new BoundingBox3D(new Point3D(0, 0, 0), new Point3D(0, 0, 0));
            return new BoundingBox3D(new Point3D(list.Min(b => b.Min.X), list.Min(b => b.Min.Y), list.Min(b => b.Min.Z)), new Point3D(list.Max(b => b.Max.X), list.Max(b => b.Max.Y), list.Max(b => b.Max.Z)));
        }
    }

    /// <summary>Channels from 0 to 1.</summary>
    public class Color
    {
        public Color(double r, double g, double b) { R = r; G = g; B = b; }
        public double R { get; private set; }
        public double G { get; private set; }
        public double B { get; private set; }
    }

    /// <summary>A camera reduced to what it frames: ZoomBox keeps the box.</summary>
    public class Viewpoint
    {
        public BoundingBox3D ZoomedBox { get; private set; }
        internal Viewpoint CreateCopy() { return new Viewpoint { ZoomedBox = ZoomedBox }; }
        public void ZoomBox(BoundingBox3D box) { ZoomedBox = box; }
    }

    public enum ImageGenerationStyle { Thumbnail }

    /// <summary>No renderer: GenerateImage returns a blank bitmap of the asked size.</summary>
    public class View
    {
        public Bitmap GenerateImage(ImageGenerationStyle style, int width, int height, bool transparent)
        {
            var image = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(image)) g.Clear(System.Drawing.Color.White);
            return image;
        }
    }

    public abstract class SavedItem
    {
        public string DisplayName { get; set; }
        internal abstract SavedItem Copy();
    }

    public abstract class GroupItem : SavedItem
    {
        internal readonly List<SavedItem> Items = new List<SavedItem>();
        public IEnumerable<SavedItem> Children { get { return Items; } }
    }

    public class FolderItem : GroupItem
    {
        internal override SavedItem Copy() { var f = new FolderItem { DisplayName = DisplayName }; f.Items.AddRange(Items.Select(i => i.Copy())); return f; }
    }

    public class SavedViewpoint : SavedItem
    {
        public SavedViewpoint(Viewpoint viewpoint) { Viewpoint = viewpoint.CreateCopy(); }
        internal Viewpoint Viewpoint { get; private set; }
        internal override SavedItem Copy() { return new SavedViewpoint(Viewpoint) { DisplayName = DisplayName }; }
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentModels : IEnumerable<Model>
    {
        readonly List<Model> models = new List<Model>();
        public int Count { get { return models.Count; } }
        public IEnumerable<ModelItem> RootItems { get { return models.Select(m => m.RootItem); } }
        internal void Add(Model m) { models.Add(m); }
        public void OverridePermanentColor(IEnumerable<ModelItem> items, Color color) { foreach (ModelItem i in items.ToList()) i.PermanentColor = color; }
        public void OverrideTemporaryColor(IEnumerable<ModelItem> items, Color color) { foreach (ModelItem i in items.ToList()) i.TemporaryColor = color; }
        public void ResetTemporaryMaterials(IEnumerable<ModelItem> items) { foreach (ModelItem i in items.ToList()) i.TemporaryColor = null; }
        public IEnumerator<Model> GetEnumerator() { return models.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class DocumentCurrentSelection
    {
        internal DocumentCurrentSelection() { SelectedItems = new ModelItemCollection(); }
        public ModelItemCollection SelectedItems { get; private set; }
        public event EventHandler<EventArgs> Changed;
        public void CopyFrom(IEnumerable<ModelItem> items) { SelectedItems.CopyFrom(items); Raise(); }
        public void Clear() { SelectedItems.Clear(); Raise(); }
        void Raise() { var h = Changed; if (h != null) h(this, EventArgs.Empty); }
    }

    public class DocumentCurrentViewpoint
    {
        internal DocumentCurrentViewpoint() { Value = new Viewpoint(); }
        public Viewpoint Value { get; private set; }
        public Viewpoint CreateCopy() { return Value.CreateCopy(); }
        public void CopyFrom(Viewpoint viewpoint) { Value = viewpoint.CreateCopy(); }
    }

    /// <summary>AddCopy stores a copy of the item given; the parent given must be one stored here.</summary>
    public class DocumentSavedViewpoints
    {
        readonly Document document;
        readonly FolderItem root = new FolderItem();
        SavedViewpoint current;
        internal DocumentSavedViewpoints(Document document) { this.document = document; }
        public void AddCopy(SavedItem item) { root.Items.Add(item.Copy()); }
        public void AddCopy(GroupItem parent, SavedItem item) { parent.Items.Add(item.Copy()); }
        public IList<SavedItem> ToSavedItemCollection() { return root.Items.ToList(); }
        /// <summary>Setting a saved viewpoint makes its camera the document's current viewpoint.</summary>
        public SavedViewpoint CurrentSavedViewpoint { get { return current; } set { current = value; if (value != null) document.CurrentViewpoint.CopyFrom(value.Viewpoint); } }
    }
}

namespace Autodesk.Navisworks.Api.Controls
{
    /// <summary>A document outside the main window, as used to read another file.</summary>
    public class DocumentControl : IDisposable
    {
        public DocumentControl() { Document = new Document(); }
        public Document Document { get; private set; }
        /// <summary>
        /// Dispose does nothing in this stub, while the Navisworks DocumentControl releases the
        /// document it holds.
        /// </summary>
        public void Dispose() { }
    }
}
