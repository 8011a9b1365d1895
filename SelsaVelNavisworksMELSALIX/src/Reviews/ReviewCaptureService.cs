/*
 * Renders the active Navisworks view to a 1920×1080 PNG in the review capture folder and returns
 * its full path, which the caller can store with the review.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Autodesk.Navisworks.Api;

namespace SelsaVel.Navisworks.MELSALIX.Reviews
{
    internal static class ReviewCaptureService
    {
        internal static string Capture(Document doc, string number, string title, string tag)
        {
            // Name is number, sanitized title ("Revision" when blank), optional sanitized tag,
            // then a local timestamp; with one-second resolution, equal inputs within one second
            // give the same path.
            string fileName = number + "_" + ReviewStore.Safe(string.IsNullOrWhiteSpace(title) ? "Revision" : title) +
                              (string.IsNullOrWhiteSpace(tag) ? "" : "_" + ReviewStore.Safe(tag)) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png";
            string path = Path.Combine(ReviewStore.CaptureFolder, fileName);

            using (Bitmap image = doc.ActiveView.GenerateImage(ImageGenerationStyle.Thumbnail, 1920, 1080, false))
            {
                // Throws instead of returning, so callers never get a path for a file that was not
                // written.
                if (image == null) throw new InvalidOperationException("Navisworks no pudo generar la captura de la vista actual.");
                image.Save(path, ImageFormat.Png);
            }
            return path;
        }
    }
}
