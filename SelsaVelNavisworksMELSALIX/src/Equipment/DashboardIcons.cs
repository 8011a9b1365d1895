/*
 * Supplies the dashboard's artwork: bitmap icons read from PNG files beside the add-in assembly,
 * and vector glyphs built from path markup for each discipline. The two bitmap loaders keep what
 * they load in static fields, so a file is decoded once per process after a successful load. A
 * missing or failing file yields null and is tried again on the next call. The glyph methods parse
 * a new Geometry on every call and keep nothing, so callers that want reuse must hold on to the
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelsaVel.Navisworks.MELSALIX.Equipment
{
    internal static class DashboardIcons
    {
        /// <summary>
        /// Per-discipline bitmap cache filled by Source; only images that loaded are stored, so a
        /// missing file is not remembered.
        /// </summary>
        private static readonly Dictionary<Discipline, ImageSource> moduleIcons = new();
        /// <summary>
        /// Emblem loaded on first successful call to BrandLogo; stays null until a load succeeds.
        /// </summary>
        private static ImageSource brandLogo;

        /// <summary>
        /// Each call builds a fresh Geometry from path markup; nothing is frozen or cached here.
        /// </summary>
        private static Geometry Parse(string data) => Geometry.Parse(data);

        internal static ImageSource Source(Discipline discipline, int percentage)
        {
            // A cache hit returns the shared frozen image without touching the disk.
            if (moduleIcons.TryGetValue(discipline, out var cachedSource))
                return cachedSource;

            // Equipos and any discipline not listed fall through to the equipment icon file.
            var fileName = discipline switch
            {
                Discipline.Tuberias => "IconoTuberias_32.png",
                Discipline.Instrumentos => "IconoInstrumentos_32.png",
                Discipline.Estructuras => "IconoEstructuras_32.png",
                Discipline.Civil => "IconoCivil_32.png",
                _ => "IconoEquipos_32.png"
            };
            try
            {
                // Files are looked up in the folder holding this assembly, not the current working
                // directory.
                var root = Path.GetDirectoryName(typeof(DashboardIcons).Assembly.Location);
                var path = Path.Combine(root, fileName);
                // A missing file returns null without caching, so a PNG added later is picked up
                // on the next call.
                if (!File.Exists(path)) return null;

                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file handle is released and
                // decode errors surface inside this try.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Setting only the width decodes to 48 pixels wide and scales the height to keep
                // the aspect ratio.
                image.DecodePixelWidth = 48;
                image.EndInit();
                // Freezing makes the image read-only so the one cached instance can be shared
                // across controls and threads.
                image.Freeze();
                moduleIcons[discipline] = image;
                return image;
            }
            catch
            {
                // Any load failure, such as a corrupt file, returns null so the caller shows no
                // icon instead of failing.
                return null;
            }
        }

        internal static ImageSource BrandLogo()
        {
            if (brandLogo != null) return brandLogo;
            try
            {
                var root = Path.GetDirectoryName(typeof(DashboardIcons).Assembly.Location);
                var path = Path.Combine(root, "InteghraX_Emblem.png");
                if (!File.Exists(path)) return null;

                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.OnLoad;
                // The emblem is decoded at 96 pixels wide, twice the width of the module icons.
                image.DecodePixelWidth = 96;
                image.EndInit();
                image.Freeze();
                brandLogo = image;
                return brandLogo;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Header glyph depends on discipline alone; the default arm covers Equipos and any
        /// unlisted value.
        /// </summary>
        internal static Geometry Header(Discipline discipline) => discipline switch
        {
            Discipline.Tuberias => Parse("M1,4 L7,4 L7,8 L13,8 L13,2 L19,2 L19,7 L16,7 L16,12 L9,12 L9,18 L3,18 L3,13 L6,13 L6,9 L1,9 Z"),
            Discipline.Instrumentos => Parse("M10,1 A7,7 0 1 0 10,15 A7,7 0 1 0 10,1 M10,4 A4,4 0 1 1 10,12 A4,4 0 1 1 10,4 M9,15 L11,15 L11,20 L9,20 Z M6,20 L14,20 L14,22 L6,22 Z"),
            Discipline.Estructuras => Parse("M2,20 L2,17 L5,17 L5,3 L2,3 L2,0 L18,0 L18,3 L15,3 L15,17 L18,17 L18,20 Z M8,3 L12,3 L12,8 L8,8 Z M8,11 L12,11 L12,17 L8,17 Z"),
            Discipline.Civil => Parse("M1,18 L19,18 L19,21 L1,21 Z M3,16 L6,6 L9,16 Z M8,16 L12,2 L16,16 Z M15,16 L18,8 L20,16 Z"),
            _ => Parse("M3,4 L15,4 L15,7 L18,7 L18,20 L0,20 L0,7 L3,7 Z M5,0 L13,0 L13,4 L5,4 Z M4,10 L7,10 L7,13 L4,13 Z M11,10 L14,10 L14,13 L11,13 Z")
        };

        internal static Geometry For(Discipline discipline, int percentage)
        {
            // Piping picks among four glyphs by exact percentage; any other value, for example 20
            // or 100, takes the default arm.
            if (discipline == Discipline.Tuberias)
                return percentage switch
                {
                    10 => Parse("M0,8 L7,8 L7,5 L12,5 L12,8 L20,8 L20,12 L12,12 L12,15 L7,15 L7,12 L0,12 Z"),
                    30 => Parse("M1,9 L6,9 L6,4 L10,4 L10,9 L15,9 L15,4 L19,4 L19,16 L15,16 L15,12 L10,12 L10,16 L6,16 L6,12 L1,12 Z"),
                    50 => Parse("M2,7 L7,7 L7,4 L9,4 L9,7 L13,7 L13,4 L15,4 L15,7 L20,7 L20,13 L15,13 L15,16 L13,16 L13,13 L9,13 L9,16 L7,16 L7,13 L2,13 Z M9,9 L13,9 L13,11 L9,11 Z"),
                    80 => Parse("M1,9 L7,9 L7,6 L9,6 L9,3 L13,3 L13,6 L15,6 L15,9 L21,9 L21,13 L15,13 L15,16 L7,16 L7,13 L1,13 Z M9,8 L13,8 L13,12 L9,12 Z"),
                    _ => Parse("M5,1 L15,1 L15,4 L18,4 L18,21 L2,21 L2,4 L5,4 Z M7,0 L13,0 L13,5 L7,5 Z M6,9 L8,11 L12,7 L14,9 L8,15 L4,11 Z M6,17 L14,17 L14,19 L6,19 Z")
                };

            // These three disciplines ignore percentage and return the same path that Header gives
            // them.
            if (discipline == Discipline.Instrumentos)
                return Parse("M10,1 A7,7 0 1 0 10,15 A7,7 0 1 0 10,1 M10,4 A4,4 0 1 1 10,12 A4,4 0 1 1 10,4 M9,15 L11,15 L11,20 L9,20 Z M6,20 L14,20 L14,22 L6,22 Z");
            if (discipline == Discipline.Estructuras)
                return Parse("M2,20 L2,17 L5,17 L5,3 L2,3 L2,0 L18,0 L18,3 L15,3 L15,17 L18,17 L18,20 Z M8,3 L12,3 L12,8 L8,8 Z M8,11 L12,11 L12,17 L8,17 Z");
            if (discipline == Discipline.Civil)
                return Parse("M1,18 L19,18 L19,21 L1,21 Z M3,16 L6,6 L9,16 Z M8,16 L12,2 L16,16 Z M15,16 L18,8 L20,16 Z");

            // Remaining disciplines, Equipos included, switch on percentage; the 50 arm reuses the
            // instrument path and the default arm matches the piping default.
            return percentage switch
            {
                10 => Parse("M2,12 L5,12 L5,8 L8,8 L8,5 L11,5 L11,8 L15,8 L15,12 L18,12 L18,17 L2,17 Z M8,1 L12,1 L12,4 L8,4 Z M0,10 L3,10 L3,19 L0,19 Z M17,10 L20,10 L20,19 L17,19 Z"),
                30 => Parse("M3,8 C3,4 6,2 10,2 C14,2 17,4 17,8 L17,16 L3,16 Z M7,8 A3,3 0 1 0 13,8 A3,3 0 1 0 7,8 M0,13 L3,13 L3,18 L0,18 Z M17,13 L20,13 L20,18 L17,18 Z"),
                50 => Parse("M10,1 A7,7 0 1 0 10,15 A7,7 0 1 0 10,1 M10,4 A4,4 0 1 1 10,12 A4,4 0 1 1 10,4 M9,15 L11,15 L11,20 L9,20 Z M6,20 L14,20 L14,22 L6,22 Z"),
                80 => Parse("M3,3 L8,3 L8,18 L3,18 Z M12,1 L17,1 L17,18 L12,18 Z M0,18 L20,18 L20,21 L0,21 Z M8,6 L12,6 L12,9 L8,9 Z M8,12 L12,12 L12,15 L8,15 Z"),
                _ => Parse("M5,1 L15,1 L15,4 L18,4 L18,21 L2,21 L2,4 L5,4 Z M7,0 L13,0 L13,5 L7,5 Z M6,9 L8,11 L12,7 L14,9 L8,15 L4,11 Z M6,17 L14,17 L14,19 L6,19 Z")
            };
        }
    }

}
