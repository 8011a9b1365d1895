using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelsaVel.Navisworks.MELSALIX.Tests
{
    /// <summary>
    /// Opens the sample model of the stand-in host in a new folder as the active document, and
    /// answers from the test's side the WinForms dialogs that the code shows.
    /// </summary>
    internal static class Host
    {
        internal static string Folder() { string dir = Path.Combine(Path.GetTempPath(), "welmelio-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

        internal static Document Open(string file = null)
        {
            if (file == null) { file = Path.Combine(Folder(), "Planta.nwd"); File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Planta.xml"), file); }
            Document doc = new Document();
            Assert.True(doc.TryOpenFile(file));
            Autodesk.Navisworks.Api.Application.ActiveDocument = doc;
            return doc;
        }

        internal static ModelItem Item(Document doc, string name) { return doc.Models.RootItems.SelectMany(r => r.DescendantsAndSelf).First(i => i.DisplayName == name); }

        internal static void Select(Document doc, params string[] names) { doc.CurrentSelection.CopyFrom(names.Select(n => Item(doc, n))); }

        /// <summary>The value of a property in the named tab (category) of an item, or null.</summary>
        internal static string Tab(ModelItem item, string tab, string property)
        {
            var cat = item.PropertyCategories.LastOrDefault(c => c.DisplayName == tab);
            var p = cat == null ? null : cat.Properties.FirstOrDefault(x => x.DisplayName == property);
            return p == null ? null : p.Value.ToDisplayString();
        }

        /// <summary>
        /// Runs the action while each form it opens gets answer(form); the default closes it, as
        /// a click on OK does. Returns the titles of the forms seen.
        /// </summary>
        internal static List<string> Answer(Action action, Action<Form> answer = null)
        {
            var seen = new List<string>();
            var timer = new Timer { Interval = 150 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                    if (f.Visible && f.Tag as string != "answered") { f.Tag = "answered"; seen.Add(f.Text); if (answer != null) answer(f); else f.Close(); }
            };
            timer.Start();
            try { action(); } finally { timer.Stop(); timer.Dispose(); }
            return seen;
        }
    }
}
