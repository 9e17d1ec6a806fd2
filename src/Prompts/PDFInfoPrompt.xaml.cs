/*
 * Window whose button handler passes the JobCode text to RalreNia.getJobInfoFromJobCode, hands the
 * result to RalreNia.ChooseSinglePDFFromJobFolder, and opens the returned path with PdfSharp's
 * PdfReader.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// Interaction logic for PDFInfoPrompt.xaml
    /// </summary>
    public partial class PDFInfoPrompt : Window
    {
        public PDFInfoPrompt()
        {
            InitializeComponent();


        }

        private async void OpenPDF_btn_Click(object sender, RoutedEventArgs e)
        {
            var job = await RalreNia.getJobInfoFromJobCode(JobCode.Text);
            var pdfPath = RalreNia.ChooseSinglePDFFromJobFolder(job);
            var pdfDocument = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath);
            


        }
    }
}
