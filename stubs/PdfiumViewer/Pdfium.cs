// Replacement for PdfiumViewer (not served).
// Works over PDFtoImage (PDFium + SkiaSharp): the PDF bytes are kept in memory, pages are rendered to SKBitmap and copied into a System.Drawing.Bitmap.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using PDFtoImage;
using SkiaSharp;
namespace PdfiumViewer
{
    [Flags] public enum PdfRenderFlags { Annotations = 1 }
    public class PdfDocument : IDisposable
    {
        // PDFium is not thread-safe, so every call into it goes through this lock.
        private static readonly object Gate = new object();
        private byte[] _bytes;

        private PdfDocument(byte[] bytes)
        {
            _bytes = bytes;
            lock (Gate) PageSizes = Conversion.GetPageSizes(bytes);   // in points (1/72 inch)
        }

        // The byte[] overloads are used: PDFtoImage's string overloads take Base64, not a path.
        public static PdfDocument Load(string path) => new PdfDocument(File.ReadAllBytes(path));
        public int PageCount => PageSizes.Count;
        public IList<SizeF> PageSizes { get; }

        public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
        {
            using var sk = RenderBgra(page, width, height, dpiX, flags);
            var bmp = new Bitmap(sk.Width, sk.Height, sk.AlphaType == SKAlphaType.Premul ? PixelFormat.Format32bppPArgb : PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, sk.Width, sk.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
            try
            {
                var row = new byte[sk.Width * 4];
                for (int y = 0; y < sk.Height; y++)
                {
                    Marshal.Copy(sk.GetPixels() + y * sk.RowBytes, row, 0, row.Length);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
            }
            finally { bmp.UnlockBits(data); }
            if (dpiX > 0 && dpiY > 0) bmp.SetResolution(dpiX, dpiY);
            return bmp;
        }

        // The page as a BGRA SKBitmap of exactly width x height pixels.
        internal SKBitmap RenderBgra(int page, int width, int height, float dpi, PdfRenderFlags flags)
        {
            var bytes = _bytes ?? throw new ObjectDisposedException(nameof(PdfDocument));
            var options = new RenderOptions(Dpi: dpi > 0 ? (int)Math.Round(dpi) : 72, Width: width, Height: height,
                WithAnnotations: flags.HasFlag(PdfRenderFlags.Annotations), WithAspectRatio: false);
            SKBitmap sk;
            lock (Gate) sk = Conversion.ToImage(bytes, page, null, options);
            if (sk.ColorType == SKColorType.Bgra8888) return sk;
            using (sk) return sk.Copy(SKColorType.Bgra8888);
        }

        public void Dispose() { _bytes = null; }
    }
}
