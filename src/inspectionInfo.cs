/*
 * Tracks one site inspection as a set of local files plus a matching InspectionInfo.txt.
 * CreateNewInspection collects choices from InspectionInfoWindow. CreateInspectionFiles then
 * builds a dated folder with a Photos subfolder, copies the drawings and templates, stamps the job
 * number and date onto the first page of the slip PDF, and writes the info file. Later,
 * GetInspectionInfo reloads that file into the properties, FetchPhotos moves camera-roll JPEGs
 * into Photos, FinishInspection renames the slip, marks the inspection complete and opens an
 * email, and UploadInspection moves the folder into the job's construction folder.
 * RefreshCompletedInInfo edits the info file by line position, so the line order SetInspectionInfo
 * writes has to stay fixed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace LittleHelper
{
    /// <summary>
    /// The properties are the state shared between the methods. A local file path is null when that
    /// file wasn't created, and OpenInspectionDocuments skips those.
    /// </summary>
    public class inspectionInfo
    {
        public string jobNumber { get; set; }     
        public string address { get; set; }
        public string scope { get; set; }       //final, underfloor, pixieset, etc
        public string department { get; set; }      //kitchen, bathroom/ldry, common, apt, etc

        /// <summary>
        /// Both are set on the creation day: Standard as dd-MM-yy and Adjusted as yy-MM-dd. Folder
        /// and slip names use the adjusted form.
        /// </summary>
        public string inspectionDateStandard { get; set; }
        public string inspectionDateAdjusted { get; set; }
        public bool inspectionCompleted { get; set; }

        public string localInspectionFolder { get; set; }
        public string localInspectionPhotoFolder { get; set; }
        public string localInspectionSlipFile { get; set; }
        public string localMarkupsFile { get; set; }
        public string localSelectedMarkupsFile { get; set; }
        /// <summary>
        /// Path of InspectionInfo.txt inside localInspectionFolder. SetInspectionInfo sets it, or
        /// GetInspectionInfo reads it back.
        /// </summary>
        public string inspectionInfoFile { get; set; }

        public List<string> addTemplateStrings { get; set; }

        public string emailRecipientsString { get; set; }
        public string standardEmailRecipientsString { get; set; }

        /// <summary>
        /// Shows InspectionInfoWindow modally for currentJobInfo and copies its choices into the
        /// properties before any files are made.
        /// </summary>
        public void CreateNewInspection(jobInfo currentJobInfo, string installedFolder, string inspectionFolder)
        {
            //DECLARE VARIABLES
            InspectionInfoWindow inspectionInfoWindow = new InspectionInfoWindow();
            inspectionInfoWindow.jobInfoRefference = currentJobInfo;
            inspectionInfoWindow.ShowDialog();
            // Returns before anything is written when the dialog closes without asking for an
            // inspection.
            if(inspectionInfoWindow.inspectionToBeMade == false)
            {
                return;
            }
            department = inspectionInfoWindow.departmentRefference;

            addTemplateStrings = inspectionInfoWindow.additionalTemplateList;

            emailRecipientsString = inspectionInfoWindow.siteContactEmail;
            standardEmailRecipientsString = inspectionInfoWindow.standardContactEmails;

            string markupsPath = inspectionInfoWindow.inspectionDrawings;
            string selectedMarkupsPath = inspectionInfoWindow.extraDrawings;
            // The slip template is looked up beside the running assembly, under
            // Resources\Templates.
            string inspectionSlipTemplatePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Resources\\Templates\\InspectionSlipTemplate.pdf";

            CreateInspectionFiles(currentJobInfo, inspectionFolder, markupsPath, selectedMarkupsPath, inspectionSlipTemplatePath);

            MessageBox.Show("Inspection Created");
        }

        /// <summary>
        /// The file part of CreateNewInspection, after its dialog: folders, copies, the stamped slip and the info file.
        /// </summary>
        public void CreateInspectionFiles(jobInfo currentJobInfo, string inspectionFolder, string markupsPath, string selectedMarkupsPath, string inspectionSlipTemplatePath)
        {
            // Can be called without the dialog. In that case department, addTemplateStrings and
            // the two email strings must already be set, because later steps read them from the
            // properties.
            jobNumber = currentJobInfo.jobNumber;
            address = currentJobInfo.jobScope + currentJobInfo.jobClient;

            inspectionDateAdjusted = DateTime.Now.ToString("yy-MM-dd");
            inspectionDateStandard = DateTime.Now.ToString("dd-MM-yy");

            scope = "Inspection";

            // For job 1234 this gives inspectionFolder\1234_Inspection followed by a space and the
            // date as yy-MM-dd; the space comes from the format string. Running again on the same
            // day reuses the same folder.
            localInspectionFolder = inspectionFolder + "\\" + currentJobInfo.jobNumber + "_" + scope + DateTime.Now.ToString(" yy-MM-dd");
            localInspectionPhotoFolder = localInspectionFolder + "\\Photos";
            if (!Directory.Exists(localInspectionFolder))
            {
                Directory.CreateDirectory(localInspectionFolder);
            }
            if (!Directory.Exists(localInspectionPhotoFolder))
            {
                Directory.CreateDirectory(localInspectionPhotoFolder);
            }

            localMarkupsFile = localInspectionFolder + "\\" + currentJobInfo.jobNumber + "_Markups.pdf";
            localSelectedMarkupsFile = localInspectionFolder + "\\" + currentJobInfo.jobNumber + "_Selected Markups.pdf";
            localInspectionSlipFile = localInspectionFolder + "\\" + currentJobInfo.jobNumber + "_" + scope + DateTime.Now.ToString(" yy-MM-dd") + ".pdf";

            // Copies overwrite, so a second run on the same day replaces these files. A null
            // source clears the matching property. SetInspectionInfo writes that as empty text,
            // and GetInspectionInfo later turns it back into null.
            if (markupsPath != null)
            {
                File.Copy(markupsPath, localMarkupsFile, true);
            }
            else
            {
                localMarkupsFile = null;
            }
            if (selectedMarkupsPath != null)
            {
                File.Copy(selectedMarkupsPath, localSelectedMarkupsFile, true);
            }
            else
            {
                localSelectedMarkupsFile = null;
            }
            if (inspectionSlipTemplatePath != null)
            {
                File.Copy(inspectionSlipTemplatePath, localInspectionSlipFile, true);
            }
            else
            {
                localInspectionSlipFile = null;
            }

            // Each extra template keeps its own file name in the inspection folder, so two
            // templates with the same name overwrite one another. OpenInspectionDocuments rebuilds
            // these same paths from the file names.
            if (addTemplateStrings != null)
            {
                foreach (string additionalTemplate in addTemplateStrings)
                {
                    File.Copy(additionalTemplate, localInspectionFolder + "\\" + Path.GetFileName(additionalTemplate), true);
                }
            }

            // PDFsharp only adds pages to another document when they come from a document opened
            // in Import mode. The first page is therefore copied into a new document, and any
            // further template pages are not carried over. This step needs the slip copy made
            // above.
            PdfDocument sourceSlipDocument = PdfReader.Open(localInspectionSlipFile, PdfDocumentOpenMode.Import);

            PdfDocument editSlipDocument = new PdfDocument();
            PdfPage slipPage = editSlipDocument.AddPage(sourceSlipDocument.Pages[0]);
            XGraphics gfx = XGraphics.FromPdfPage(slipPage);
            XFont font = new XFont("Times New Roman", 11, XFontStyleEx.Regular);
            XTextFormatter tf = new XTextFormatter(gfx);

            // XRect takes x, y, width and height in points from the page's top-left corner. The
            // job number goes at 465,110, and the date, as dd-MM-yyyy, goes at 105,202.
            XRect rect = new XRect(465, 110, 550, 127);
            tf.DrawString(currentJobInfo.jobNumber, font, XBrushes.Black, rect, XStringFormats.TopLeft);

            XRect rect2 = new XRect(105, 202, 175, 222);
            tf.DrawString(DateTime.Now.ToString("dd-MM-yyyy"), font, XBrushes.Black, rect2, XStringFormats.TopLeft);


            // Saving over the copied template leaves the local slip as the single stamped page.
            editSlipDocument.Save(localInspectionSlipFile);

            // Writes the info file only if none exists yet.
            SetInspectionInfo();
        }

        /// <summary>
        /// Each path that is set is opened with the shell's default application. Null paths, from
        /// drawings not chosen or an empty info entry, are skipped.
        /// </summary>
        public void OpenInspectionDocuments()
        {
            if (localInspectionSlipFile != null)
            {
                Process.Start(new ProcessStartInfo(localInspectionSlipFile) { UseShellExecute = true });
            }
            if (localMarkupsFile != null)
            {
                Process.Start(new ProcessStartInfo(localMarkupsFile) { UseShellExecute = true });
            };
            if (localSelectedMarkupsFile != null)
            {
                Process.Start(new ProcessStartInfo(localSelectedMarkupsFile) { UseShellExecute = true });
            };
            if (addTemplateStrings != null)
            {
                foreach (string additionalTemplate in addTemplateStrings)
                {
                    Process.Start(new ProcessStartInfo(localInspectionFolder + "\\" + Path.GetFileName(additionalTemplate)) { UseShellExecute = true });
                }
            }
        }

        /// <summary>
        /// Renames the slip to jobNumber_scope plus the inspection's date, stores the completed state, then
        /// opens the inspection email with the slip and photos (its Outlook errors go to the caller).
        /// </summary>
        public void FinishInspection()
        {
            // The slip is renamed to jobNumber_scope plus the inspection's adjusted date, the
            // " yy-MM-dd" date it was created with. For job 1234 with scope Footings, that gives
            // "1234_Footings yy-MM-dd.pdf" with the date filled in. The scope is used as typed
            // inside the file name.
            File.Move(localInspectionSlipFile, localInspectionFolder + @"\" + jobNumber + "_" + scope + " " + inspectionDateAdjusted + ".pdf");
            // The property follows the renamed file so that the info file and the email attachment
            // use the new path.
            localInspectionSlipFile = localInspectionFolder + @"\" + jobNumber + "_" + scope + " " + inspectionDateAdjusted + ".pdf";

            inspectionCompleted = true;
            // Rewrites the completed flag, the scope and the slip path in the info file by line
            // position.
            RefreshCompletedInInfo();

            // Recipient strings are split on ';', and a null string passes null. The subject is
            // the slip name plus " Inspection". The attachments are the slip first, then every
            // top-level file in Photos.
            RalreNia.CreateInspectionEmail(emailRecipientsString?.Split(';'), standardEmailRecipientsString?.Split(';'), Path.GetFileNameWithoutExtension(localInspectionSlipFile) + " Inspection", "Please find attached the inspection slip and photos.<br>", Directory.GetFiles(localInspectionPhotoFolder).Prepend(localInspectionSlipFile).ToArray());
        }

        /// <summary>
        /// Reads InspectionInfo.txt back, the counterpart of SetInspectionInfo.
        /// </summary>
        public void GetInspectionInfo(string currentInspectionInfoPath)
        {
            // SetInspectionInfo writes each line as a label, a key and a value separated by '#'. A
            // value that contains '#' keeps only the part before it, and a line with fewer than
            // two '#' throws IndexOutOfRangeException.
            string[] lines = File.ReadAllLines(currentInspectionInfoPath);
            foreach (string line in lines)
            {

                string[] pair = line.Split('#');

                if (pair[1] == "jobNumber") { jobNumber = pair[2]; }
                if (pair[1] == "Address") { address = pair[2]; }
                if (pair[1] == "Scope") { scope = pair[2]; }
                if (pair[1] == "InsDateStandard") { inspectionDateStandard = pair[2]; }
                if (pair[1] == "InsDateAdjusted") { inspectionDateAdjusted = pair[2]; }
                // bool.Parse accepts the True or False text that SetInspectionInfo writes.
                if (pair[1] == "InspectionCompleted") { inspectionCompleted = bool.Parse(pair[2]); }
                if (pair[1] == "InspectionFolder") { localInspectionFolder = pair[2]; }
                if (pair[1] == "PhotoFolder") { localInspectionPhotoFolder = pair[2]; }
                // SetInspectionInfo writes a null path as an empty value, and that turns back into
                // null here so OpenInspectionDocuments skips it.
                if (pair[1] == "InspectionSlip") { if (pair[2].Length > 0) { localInspectionSlipFile = pair[2]; } else { localInspectionSlipFile = null; } }
                if (pair[1] == "Markups") { if (pair[2].Length > 0) { localMarkupsFile = pair[2]; } else { localMarkupsFile = null; } }
                if (pair[1] == "SelectedMarkups") { if (pair[2].Length > 0) { localSelectedMarkupsFile = pair[2]; } else { localSelectedMarkupsFile = null; } }
                if (pair[1] == "InspectionInfo") { inspectionInfoFile = pair[2]; }
                if (pair[1] == "EmailRecipientsString") { emailRecipientsString = pair[2]; }
                if (pair[1] == "StandardEmailRecipientsString") { standardEmailRecipientsString = pair[2]; }

            }
        }

        /// <summary>
        /// Copies the inspection folder into the job's construction folder, then deletes it locally.
        /// </summary>
        public void UploadInspection(jobInfo jobInfo)
        {
            // The destination folder is named by the adjusted date and then the scope, for example
            // yy-MM-dd_Inspection, under Site Inspections in the construction folder.
            string inspectionFolderLabel = @"\" + inspectionDateAdjusted + "_" + scope;

            if (!Directory.Exists(jobInfo.constructionFolderPath)) { Directory.CreateDirectory(jobInfo.constructionFolderPath); }
            RalreNia.CopyDirectory(localInspectionFolder, jobInfo.constructionFolderPath + @"\Site Inspections\" + inspectionFolderLabel, true);
            // The local folder is deleted only after CopyDirectory returns; if the copy throws,
            // the folder stays in place.
            Directory.Delete(localInspectionFolder, true);
        }

        public void SetInspectionInfo()
        {
            // The path is stored first so that later calls to RefreshCompletedInInfo find the
            // file.
            inspectionInfoFile = localInspectionFolder + "\\InspectionInfo.txt";

            // An existing info file is left as it is; later changes go through
            // RefreshCompletedInInfo instead.
            if (!File.Exists(inspectionInfoFile))
            {
                using (StreamWriter sw = File.CreateText(inspectionInfoFile))
                {
                    // The line order is fixed because RefreshCompletedInInfo rewrites index 3
                    // (Scope), 6 (InspectionCompleted) and 9 (InspectionSlip). Null properties are
                    // written as empty text after the last '#'.
                    sw.WriteLine("Job Number#jobNumber#" + jobNumber);
                    sw.WriteLine("Department#department#" + department);
                    sw.WriteLine("Address#Address#" + address);
                    sw.WriteLine("Scope#Scope#" + scope);
                    sw.WriteLine("Inspection Date Standard#InsDateStandard#" + inspectionDateStandard);
                    sw.WriteLine("Inspection Date Adjusted#InsDateAdjusted#" + inspectionDateAdjusted);
                    sw.WriteLine("Inspection State#InspectionCompleted#" + inspectionCompleted);
                    sw.WriteLine("Local Inspection Folder#InspectionFolder#" + localInspectionFolder);
                    sw.WriteLine("Local Inspection Photo Folder#PhotoFolder#" + localInspectionPhotoFolder);
                    sw.WriteLine("Local Inspection Slip File#InspectionSlip#" + localInspectionSlipFile);
                    sw.WriteLine("Local Markups File#Markups#" + localMarkupsFile);
                    sw.WriteLine("Local Selected Markups File#SelectedMarkups#" + localSelectedMarkupsFile);
                    sw.WriteLine("Local Inspection Info File#InspectionInfo#" + inspectionInfoFile);
                    sw.WriteLine("EmailList#EmailRecipientsString#" + emailRecipientsString);
                    sw.WriteLine("Standard Emailing List#StandardEmailRecipientsString#" + standardEmailRecipientsString);
                }
            }
        }

        public void RefreshCompletedInInfo()
        {
            // Does nothing when the info file isn't there. Otherwise it expects the layout
            // SetInspectionInfo writes, with at least ten lines.
            if(File.Exists(inspectionInfoFile))
            {
                string[] previousInfo = File.ReadAllLines(inspectionInfoFile);
                previousInfo[6] = "Inspection State#InspectionCompleted#" + inspectionCompleted.ToString();
                previousInfo[3] = "Scope#Scope#" + scope;
                // The slip name is rebuilt with the inspection's adjusted date, matching the created file.
                previousInfo[9] = "Local Inspection Slip File#InspectionSlip#" + localInspectionFolder + "\\" + jobNumber + "_" + scope + " " + inspectionDateAdjusted + ".pdf";
                File.WriteAllLines(inspectionInfoFile, previousInfo);
            }
        }

        /// <summary>
        /// Needs localInspectionPhotoFolder to be set first, either by CreateInspectionFiles or by
        /// GetInspectionInfo.
        /// </summary>
        public void FetchPhotos()
        {
            // Photos come from Camera Roll under the user's Pictures folder, and each one is first
            // copied to Inspection Backup there.
            string PhoneFolderLocation = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\Camera Roll";
            string phoneBackupFolderLocation = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\Inspection Backup";
            if (!Directory.Exists(phoneBackupFolderLocation)) { Directory.CreateDirectory(phoneBackupFolderLocation); }

            int currentImageNumber = 0;    //counter for renaming

            string[] PhoneFolderFiles = Directory.GetFiles(PhoneFolderLocation, "*.jpg");
            // Numbering starts at the count of JPEGs already in Photos. If Photos holds
            // Photo_0.jpg and Photo_2.jpg, the count is 2; Photo_2 is taken, so the first new
            // photo becomes Photo_3.
            currentImageNumber = Directory.GetFiles(localInspectionPhotoFolder + "\\", "*.jpg").Count();
            foreach (string file in PhoneFolderFiles)
            {
                // The backup copy doesn't overwrite. A same-named file already in the backup
                // folder therefore throws here before the move, and the photo stays in Camera
                // Roll.
                File.Copy(file, phoneBackupFolderLocation + "\\" + Path.GetFileName(file), false);
                while (File.Exists(localInspectionPhotoFolder + "\\" + "Photo_" + currentImageNumber.ToString() + ".jpg"))
                {
                    currentImageNumber = currentImageNumber + 1;
                }
                // Moving rather than copying removes the photo from Camera Roll.
                File.Move(file, localInspectionPhotoFolder + "\\" + "Photo_" + currentImageNumber.ToString() + ".jpg");

                currentImageNumber = currentImageNumber + 1;
            }

            // After the loop the counter is one past the last number used. It is compared with the
            // count of all files in Photos, not only JPEGs.
            if (currentImageNumber != Directory.GetFiles(localInspectionPhotoFolder, "*", SearchOption.TopDirectoryOnly).Length)
            {
                MessageBox.Show("Photos not transfered correctly. Photos Should be in backup folder.");
            }
        }

    }
}
