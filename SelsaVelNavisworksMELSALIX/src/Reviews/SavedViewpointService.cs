/*
 * Files review viewpoints into the document's saved-viewpoint tree, under one top-level root
 * folder with a subfolder for each review state. FolderFor maps a state to its subfolder name.
 * Create makes sure the root and the state folder exist, then saves the current view under a name
 * built from the review. Find searches the whole tree depth-first for a viewpoint by display name.
 * All name comparisons ignore case.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelsaVel.Navisworks.MELSALIX.Reviews
{
    internal static class SavedViewpointService
    {
        /// <summary>
        /// The root is only looked for among top-level saved items, not inside other folders.
        /// </summary>
        internal const string RootName = "SC REVISIONES";

        /// <summary>
        /// Any state not listed, including "Abierta" and null, maps to "Abiertas".
        /// </summary>
        internal static string FolderFor(string state)
        {
            switch (state)
            {
                case "En revisión": return "En revisión";
                case "Respondida": return "Respondidas";
                case "Corregida": return "Corregidas";
                case "Verificada": return "Verificadas";
                case "Cerrada": return "Cerradas";
                case "Cancelada": return "Canceladas";
                default: return "Abiertas";
            }
        }

        internal static string Create(Autodesk.Navisworks.Api.Document doc, ReviewRecord review)
        {
            var root = FindRoot(doc, RootName);
            if (root == null)
            {
                // After adding, the root is looked up again in the document rather than using the
                // FolderItem object passed in.
                doc.SavedViewpoints.AddCopy(new FolderItem { DisplayName = RootName });
                root = FindRoot(doc, RootName);
            }

            var folderName = FolderFor(review.State);
            var folder = FindFolder(root, folderName);
            if (folder == null)
            {
                doc.SavedViewpoints.AddCopy(root, new FolderItem { DisplayName = folderName });
                // The root is read again before searching for the new child, so the lookup sees
                // the folder just added.
                root = FindRoot(doc, RootName);
                folder = FindFolder(root, folderName);
            }

            var tag = review.Elements.Count == 0 ? "" : review.Elements[0].Tag;
            // For example, number 12, priority "Media", title "Fuga" and tag "V-3" give "12 |
            // Media | Fuga | V-3". Without a tag the last part is dropped. The name is returned so
            // callers can find the view later with Find.
            var viewName = review.Number + " | " + review.Priority + " | " + review.Title + (string.IsNullOrWhiteSpace(tag) ? "" : " | " + tag);
            var viewpoint = doc.CurrentViewpoint.CreateCopy();
            var saved = new SavedViewpoint(viewpoint) { DisplayName = viewName };

            doc.SavedViewpoints.AddCopy(folder, saved);
            return viewName;
        }

        /// <summary>
        /// Returns the first match in depth-first order or null if there is none, so with duplicate
        /// names the earliest in the tree wins.
        /// </summary>
        internal static SavedViewpoint Find(Autodesk.Navisworks.Api.Document doc, string displayName)
        {
            foreach (SavedItem root in doc.SavedViewpoints.ToSavedItemCollection())
            {
                foreach (SavedItem item in Flatten(root))
                {
                    var view = item as SavedViewpoint;
                    if (view != null && string.Equals(view.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)) return view;
                }
            }
            return null;
        }

        private static FolderItem FindRoot(Autodesk.Navisworks.Api.Document doc, string name)
        {
            return doc.SavedViewpoints.ToSavedItemCollection().OfType<FolderItem>().FirstOrDefault(x => string.Equals(x.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }

        private static FolderItem FindFolder(FolderItem root, string name)
        {
            return root == null ? null : root.Children.OfType<FolderItem>().FirstOrDefault(x => string.Equals(x.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Yields the item itself and then every descendant of any GroupItem recursively. Folders
        /// are included, and Find filters them out by type.
        /// </summary>
        private static IEnumerable<SavedItem> Flatten(SavedItem item)
        {
            yield return item;
            var group = item as GroupItem;
            if (group != null)
            {
                foreach (SavedItem child in group.Children)
                    foreach (SavedItem nested in Flatten(child)) yield return nested;
            }
        }
    }
}
