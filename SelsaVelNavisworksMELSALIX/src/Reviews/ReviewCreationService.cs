/*
 * Builds a review record from a draft and the current Navisworks selection, then persists it by
 * appending it to the stored history and saving the whole list. The order of steps matters: the
 * history is loaded first so the record's number can be derived from it, and the elements are
 * added before the capture and saved viewpoint are made because both use the first element's tag.
 * The state is set to "Abierta" before the viewpoint folder is chosen. Element turns one model
 * item into a ReviewElement with identity fields and a fixed set of optional properties.
 */
using Autodesk.Navisworks.Api;
using System;
using System.IO;

namespace SelsaVel.Navisworks.MELSALIX.Reviews
{
    internal static class ReviewCreationService
    {
        internal static ReviewRecord Create(ReviewDraft draft)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Fails before any store, capture or viewpoint work, so a missing model leaves nothing
            // half-created.
            if (doc == null || doc.Models.Count == 0) throw new InvalidOperationException("No hay un modelo abierto.");

            // The selected items are copied into a separate collection. Its Count is used again in
            // the history text.
            var items = new ModelItemCollection();
            items.CopyFrom(doc.CurrentSelection.SelectedItems);

            var history = ReviewStore.Load();
            var now = DateTime.Now;
            var project = ReviewStore.LoadProject();
            var review = new ReviewRecord
            {
                ProjectReviewId = project.Id,
                ProjectName = project.ProjectName,
                ProjectReviewName = project.ReviewName,
                ProjectReviewer = project.Reviewer,
                Id = Guid.NewGuid().ToString("D"),
                Number = ReviewStore.NextNumber(history),
                Title = (draft.Title ?? "").Trim(),
                Description = draft.Description ?? "",
                Discipline = draft.Discipline ?? "",
                ReviewType = draft.ReviewType ?? project.ReviewType,
                Stage = draft.Stage,
                Priority = draft.Priority ?? "Media",
                State = "Abierta",
                CreatedBy = string.IsNullOrWhiteSpace(project.Reviewer) ? Environment.UserName : project.Reviewer,
                Responsible = draft.Responsible ?? "",
                Created = now,
                DueDate = draft.DueDate,
                RequiredAction = draft.RequiredAction ?? "",
                Notes = draft.Notes ?? ""
            };
            // The title is trimmed, so a blank or whitespace-only draft title gets this default.
            // The default is set before the capture file and viewpoint name are built, so they use
            // it too.
            if (string.IsNullOrWhiteSpace(review.Title)) review.Title = "Hallazgo del modelo";

            foreach (ModelItem item in items) review.Elements.Add(Element(item));
            // With no selection this is an empty string, and the capture is then named without a
            // tag.
            var primaryTag = review.Elements.Count == 0 ? "" : review.Elements[0].Tag;

            // A non-blank path supplied in the draft is kept as is; only otherwise is a new
            // capture taken, named from number, title and tag.
            review.CapturePath = string.IsNullOrWhiteSpace(draft.CapturePath)
                ? ReviewCaptureService.Capture(doc, review.Number, review.Title, primaryTag)
                : draft.CapturePath;
            // The state is always "Abierta" at this point, so FolderFor falls to its default
            // folder.
            review.SavedViewpointFolder = SavedViewpointService.FolderFor(review.State);
            review.SavedViewpointName = SavedViewpointService.Create(doc, review);

            // The first history entry records the transition from an empty state. For example, 3
            // selected items give "Creación de hallazgo visual vinculado a 3 elemento(s)".
            review.History.Add(new ReviewHistoryEntry
            {
                Date = now,
                User = review.CreatedBy,
                PreviousState = "",
                NewState = "Abierta",
                Responsible = review.Responsible,
                Changes = "Creación de hallazgo visual" + (items.Count > 0 ? " vinculado a " + items.Count + " elemento(s)" : " sin selección de elementos"),
                EvidencePath = review.CapturePath,
                Comment = review.Description
            });

            history.Add(review);
            // If Save throws, the capture file and saved viewpoint already exist but the record is
            // not stored.
            ReviewStore.Save(history);
            return review;
        }

        internal static ReviewElement Element(ModelItem item)
        {
            // A GUID of Guid.Empty is stored as an empty string rather than a string of zeros.
            var element = new ReviewElement
            {
                Id = ModelData.Id(item),
                Guid = item.InstanceGuid == Guid.Empty ? "" : item.InstanceGuid.ToString("D"),
                Tag = ModelData.First(item, "TAG", "Tag"),
                Name = ModelData.First(item, "NAME", "Name"),
                Type = ModelData.First(item, "TYPE", "Type"),
                Description = ModelData.First(item, "DESC", "Description"),
                SourceFile = ModelData.First(item, "Source File", "File Name"),
                ModelPath = ModelData.PathOf(item)
            };
            // Falls back to the item's display name only when the NAME/Name properties are blank.
            if (string.IsNullOrWhiteSpace(element.Name)) element.Name = item.DisplayName ?? "";

            // Only keys with a non-blank value are written, so absent properties leave no entry in
            // Properties.
            var keys = new[] { "AREA", "SYSTEM", "ZONE", "LEVEL", "MATERIAL", "SECTION", "LINE", "LINE NUMBER", "SPEC", "OWNER", "POS" };
            foreach (var key in keys)
            {
                var value = ModelData.Property(item, key);
                if (!string.IsNullOrWhiteSpace(value)) element.Properties[key] = value;
            }
            return element;
        }
    }
}
