/*
 * Loads embedded PNG icons named GalroLia_<name>_<width>.png and applies the 32-pixel and 16-pixel
 * versions to a Revit ribbon PushButton. Load tries the exact manifest resource name first, then
 * any resource whose name ends with the file name, and returns null when neither exists.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Embedded ribbon icons (16/32) from Resources/Icons.
    /// </summary>
    public static class GalroLiaRibbonIcons
    {
        private const string ResourcePrefix = "RevitAIPlugin.Resources.Icons.";

        public static BitmapImage Load(string logicalName, int decodePixelWidth)
        {
            // For example, logicalName "Roof" with width 32 gives GalroLia_Roof_32.png.
            string fileName = "GalroLia_" + logicalName + "_" + decodePixelWidth + ".png";
            string resourceName = ResourcePrefix + fileName;

            Assembly asm = Assembly.GetExecutingAssembly();
            Stream stream = asm.GetManifestResourceStream(resourceName);
            // Fallback for resources embedded under a different namespace prefix; the first name
            // that ends with the file name, ignoring case, wins.
            if (stream == null)
            {
                string[] names = asm.GetManifestResourceNames();
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i] != null
                        && names[i].EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        stream = asm.GetManifestResourceStream(names[i]);
                        break;
                    }
                }
            }

            if (stream == null) return null;

            using (stream)
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                bitmap.DecodePixelWidth = decodePixelWidth;
                // OnLoad decodes the whole image during EndInit, which lets the using block
                // dispose the stream safely; Freeze then lets the bitmap be shared across threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.None;
                bitmap.EndInit();
                if (bitmap.CanFreeze)
                    bitmap.Freeze();
                return bitmap;
            }
        }

        public static void Apply(PushButton button, string logicalName)
        {
            if (button == null || string.IsNullOrEmpty(logicalName)) return;

            try
            {
                BitmapImage large = Load(logicalName, 32);
                BitmapImage small = Load(logicalName, 16);
                // A missing size leaves the button's existing image in place rather than clearing
                // it.
                if (large != null) button.LargeImage = large;
                if (small != null) button.Image = small;
            }
            catch
            {
                // best-effort
            }
        }
    }
}
