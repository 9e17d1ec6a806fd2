// Replacement for PdfiumViewer (not served).
using System;
using System.Collections.Generic;
using System.Drawing;
namespace PdfiumViewer
{
    [Flags] public enum PdfRenderFlags { None = 0, Annotations = 1 }
    public class PdfDocument : IDisposable
    {
        public static PdfDocument Load(string path) => throw new NotSupportedException();
        public int PageCount => 0;
        public IList<SizeF> PageSizes => null;
        public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags) => null;
        public void Dispose() { }
    }
}
