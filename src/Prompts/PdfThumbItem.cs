/*
 * Carries one PDF page thumbnail as data only: its page index, an already rendered image and an
 * optional caption.
 */
using LittleHelper.Scripts;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfiumViewer;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tesseract;
using Image = System.Drawing.Image;

namespace LittleHelper.Prompts
{
    public class PdfThumbItem
    {
        public int PageIndex { get; set; }
        public BitmapSource Image { get; set; }
        public string Caption { get; set; }   // for Issue List
    }
}
