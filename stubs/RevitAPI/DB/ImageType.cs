// Stand-in for Revit's ImageType, ImageTypeOptions and ImageTypeSource (Revit cannot be had here): a raster image
// imported from a file. Its size in pixels is read from the file (PNG); Revit sizes images at 72 dpi.
using System;
using System.IO;

namespace Autodesk.Revit.DB
{
    public enum ImageTypeSource { Import = 0, Link = 1 }

    public class ImageTypeOptions
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
        {
            Path = path;
            UseRelativePath = useRelativePath;
            SourceType = sourceType;
        }

        public string Path { get; set; }
        public bool UseRelativePath { get; set; }
        public ImageTypeSource SourceType { get; set; }
    }

    public class ImageType : ElementType
    {
        internal int pixelWidth, pixelHeight;
        internal string path;

        internal ImageType(Document d, string path, int pixelWidth, int pixelHeight) : base(d)
        {
            this.path = path;
            this.pixelWidth = pixelWidth;
            this.pixelHeight = pixelHeight;
            name = System.IO.Path.GetFileName(path);
            familyName = "Raster Image";
            category = d.Settings.Categories.get_Item(BuiltInCategory.OST_RasterImages);
        }

        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            if (options == null || string.IsNullOrEmpty(options.Path) || !File.Exists(options.Path))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The image file does not exist.");
            byte[] head = new byte[24];
            using (FileStream f = File.OpenRead(options.Path)) f.Read(head, 0, head.Length);
            // PNG: the signature, then the IHDR chunk with width and height as big-endian integers.
            if (head[1] != 'P' || head[2] != 'N' || head[3] != 'G')
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The Revit stand-in reads PNG images only: " + options.Path);
            int w = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
            int h = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
            return document.AddElement(new ImageType(document, options.Path, w, h));
        }

        public string Path => path;
        public int WidthInPixels => pixelWidth;
        public int HeightInPixels => pixelHeight;
        public double Resolution => 72;
    }
}
