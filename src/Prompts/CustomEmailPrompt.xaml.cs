/*
 * A WPF window for creating, editing, deleting and test-sending the email templates held in
 * MainWindow.customEmailList, which is bound to EmailListBox. Selecting a list item loads it into
 * the form and sets _isEditMode and _editingTemplate, so Save either writes into that same object
 * or appends a new one; both paths then call RunSave on MainWindow.MainWindowInstance and clear
 * the form. When "Plain text" is ticked, GetMessageBody turns the body into simple HTML with
 * PlainTextToHtml, and HtmlToPlainText reverses it when such a template is reopened. A test email
 * splits the recipient fields and hands the compose call to
 * EmailTemplateHelper.RunOnStaThreadAsync with a 10-second timeout.
 */
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LittleHelper.Prompts
{
    public partial class CustomEmailPrompt : Window
    {
        public MainWindow mainWindowInstance;
        /// <summary>
        /// The list entry currently being edited. Save writes the form into this object directly,
        /// so the list keeps the same instance. It is non-null only while _isEditMode is true:
        /// LoadTemplateForEditing sets both and ClearForm resets both.
        /// </summary>
        private CustomEmailInfo _editingTemplate = null;
        private bool _isEditMode = false;

        public CustomEmailPrompt()
        {
            InitializeComponent();
            // The list binds to the shared collection itself, so Save and Delete change the same
            // collection that RunSave persists.
            EmailListBox.ItemsSource = MainWindow.customEmailList;
            UpdateTemplateCount();
        }

        // ================= TOP CONTROLS =================

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void UpdateTemplateCount()
        {
            // A null list counts as zero, and only a count of exactly 1 is singular: 0 gives "0
            // templates", 1 gives "1 template".
            int count = MainWindow.customEmailList?.Count ?? 0;
            TemplateCountText.Text = count == 1 ? "1 template" : $"{count} templates";
        }

        // ================= PLAIN TEXT HELPERS =================

        /// <summary>
        /// True when the user has ticked the UI "Plain text" checkbox.
        /// </summary>
        private bool IsPlainText => PlainTextCheckBox.IsChecked == true;

        /// <summary>
        /// Converts a plain text body into Outlook-friendly HTML.
        /// Handles:
        ///   • Blank lines as paragraph breaks
        ///   • Lines starting with • or - as bullet list items
        ///   • Everything else as paragraphs
        /// </summary>
        private static string PlainTextToHtml(string plain)
        {
            if (string.IsNullOrEmpty(plain))
                return string.Empty;

            // Normalising "\r\n" and lone "\r" to "\n" means every line ending splits the same way
            // and no stray "\r" stays in a line.
            var lines = plain.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            var html = new System.Text.StringBuilder();

            // We'll collect runs of plain lines into a single <p>, and
            // runs of bullet lines into a single <ul>.

            var paraLines = new System.Collections.Generic.List<string>();
            // True while a "<ul>" has been opened and not yet closed; FlushList closes it.
            bool inList = false;

            // These local functions share html, paraLines and inList through the closure, so each
            // branch below can close whatever run is open.
            void FlushParagraph()
            {
                if (paraLines.Count == 0) return;
                // join with <br> so intra-paragraph line breaks are preserved
                html.Append("<p>");
                // Consecutive text lines become one paragraph: "Hi" then "there" gives
                // "<p>Hi<br>there</p>".
                html.Append(string.Join("<br>", paraLines));
                html.AppendLine("</p>");
                paraLines.Clear();
            }

            void FlushList()
            {
                if (!inList) return;
                html.AppendLine("</ul>");
                inList = false;
            }

            // Worked example: "Hi\nthere\n\n• a\n- b\nBye" becomes "<p>Hi<br>there</p>", "<ul>", "
            // <li>a</li>", "  <li>b</li>", "</ul>", "<p>Bye</p>", each on its own line.
            // HtmlToPlainText depends on this one-element-per-line layout.
            foreach (var rawLine in lines)
            {
                string line = rawLine;

                // HTML-escape the text inside the line (but not the tags we're generating)
                // We escape first, then inject our generated tags — safe because we
                // never emit user text as tags.
                line = line.Replace("&", "&amp;")
                           .Replace("<", "&lt;")
                           .Replace(">", "&gt;");

                // A line is a bullet when its first non-space character is "•" or "-". Escaping
                // does not touch those characters, so the test still works on the escaped line. A
                // line such as "-5 degrees" also counts as a bullet.
                bool isBullet = line.TrimStart().StartsWith("•") || line.TrimStart().StartsWith("-");
                // Whitespace-only lines count as blank and end both the current list and the
                // current paragraph.
                bool isBlank = string.IsNullOrWhiteSpace(line);

                if (isBullet)
                {
                    FlushParagraph();
                    // A blank line closes the list, so two bullet groups separated by a blank line
                    // become two separate "<ul>" blocks.
                    if (!inList) { html.AppendLine("<ul>"); inList = true; }
                    // Strip the leading bullet character and whitespace
                    string content = line.TrimStart().TrimStart('•', '-').Trim();
                    html.AppendLine($"  <li>{content}</li>");
                }
                else if (isBlank)
                {
                    FlushList();
                    FlushParagraph();
                }
                else
                {
                    FlushList();
                    paraLines.Add(line);
                }
            }

            // The last run is still open at the end of the loop. Each branch flushes the other
            // kind of run, so at most one of these two calls writes anything.
            FlushList();
            FlushParagraph();

            // Trim drops the newline left by the final AppendLine and any leading blank output.
            return html.ToString().Trim();
        }

        /// <summary>
        /// Turns the HTML that PlainTextToHtml made back into the plain text for the message box:
        /// each paragraph's lines ("<br>" as a line break) and a blank line after it, each list
        /// item as a "•" line, and the escaped characters unescaped.
        /// </summary>
        private static string HtmlToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;

            var plain = new System.Text.StringBuilder();
            // The text is read line by line and only three exact shapes are recognised: a whole
            // "<p>…</p>" line, a whole "<li>…</li>" line, and a lone "</ul>". Everything else,
            // including "<ul>" and hand-written HTML, is dropped.
            foreach (var rawLine in html.Replace("\r\n", "\n").Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("<p>") && line.EndsWith("</p>"))
                {
                    // This strips "<p>" (3 characters) and "</p>" (4 characters). For example,
                    // "<p>Hi</p>" has length 9, so Substring(3, 2) gives "Hi".
                    string content = line.Substring(3, line.Length - 7);
                    // The blank line appended after each paragraph restores the paragraph break
                    // that PlainTextToHtml turned into a new "<p>".
                    plain.AppendLine(content.Replace("<br>", Environment.NewLine));
                    plain.AppendLine();
                }
                else if (line.StartsWith("<li>") && line.EndsWith("</li>"))
                {
                    // This strips "<li>" (4 characters) and "</li>" (5 characters); the Trim above
                    // has already removed the two-space indent. "<li>a</li>" has length 10 and
                    // gives "• a". Items written with "-" also come back as "•".
                    plain.AppendLine("• " + line.Substring(4, line.Length - 9));
                }
                else if (line == "</ul>")
                {
                    // A blank line after a list separates it from the following paragraph. The
                    // example above comes back as "Hi", "there", "", "• a", "• b", "", "Bye".
                    plain.AppendLine();
                }
            }

            // Only the three characters PlainTextToHtml escapes are unescaped, "&amp;" last, so a
            // typed "&lt;" comes back as itself.
            return plain.ToString()
                        .Replace("&lt;", "<")
                        .Replace("&gt;", ">")
                        .Replace("&amp;", "&")
                        .TrimEnd();
        }

        private void PlainTextCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Toggling only changes labels, hints and opacity; the text in the box is left as
            // typed. Conversion happens later, in GetMessageBody at save or test time.
            bool plain = IsPlainText;

            // Show tip + hint only in plain text mode
            PlainTextHint.Visibility = plain ? Visibility.Visible : Visibility.Collapsed;

            // Fade the HTML tips out when in plain text mode (still visible, just de-emphasised)
            HtmlTipsBorder.Opacity = plain ? 0.35 : 1.0;

            // Update the label above the message box
            MessageFieldLabel.Text = plain ? "Message (plain text)" : "Message (HTML Supported)";
        }

        // ================= TEMPLATE LIST SELECTION =================

        private void EmailListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection, for example from ClearForm, only disables Delete. Edit state
            // is reset by ClearForm itself, not here.
            if (EmailListBox.SelectedItem is CustomEmailInfo selectedTemplate)
            {
                DeleteTemplateBTN.IsEnabled = true;
                LoadTemplateForEditing(selectedTemplate);
            }
            else
            {
                DeleteTemplateBTN.IsEnabled = false;
            }
        }

        /// <summary>
        /// From here until ClearForm, Save updates this object instead of adding a new one.
        /// </summary>
        private void LoadTemplateForEditing(CustomEmailInfo template)
        {
            _isEditMode = true;
            _editingTemplate = template;

            FormTitle.Text = $"Editing: {template.label}";
            Label_Textbox.Text = template.label;
            TO_Textbox.Text = template.to;
            CC_Textbox.Text = template.cc;
            Subject_Textbox.Text = template.subjectLine;
            // A plain-text template stores the converted HTML, so its plain text goes back into
            // the box; Update converts it again.
            if (template.isPlainText)
            {
                Message_Textbox.Text = HtmlToPlainText(template.message);
            }
            else
            {
                Message_Textbox.Text = template.message;
            }
            // The change handler only adjusts labels, so setting the box after the text does not
            // alter the text.
            PlainTextCheckBox.IsChecked = template.isPlainText;

            // The caption shows the user that Save will overwrite the selected template.
            SaveTemplateBTN.Content = "Update Template";
        }

        /// <summary>
        /// Leaves edit mode so the next Save creates a new template.
        /// </summary>
        private void ClearForm()
        {
            _isEditMode = false;
            _editingTemplate = null;

            Label_Textbox.Text = "";
            TO_Textbox.Text = "";
            CC_Textbox.Text = "";
            Subject_Textbox.Text = "";
            Message_Textbox.Text = "";
            PlainTextCheckBox.IsChecked = false;

            FormTitle.Text = "Create New Template";
            SaveTemplateBTN.Content = "Save Template";

            // Clearing the selection raises EmailListBox_SelectionChanged with no item, which
            // disables the Delete button.
            EmailListBox.SelectedItem = null;
        }

        private void ClearFormBTN_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
        }

        // ================= VALIDATION =================

        private bool ValidateForm()
        {
            // A label is required, and a whitespace-only label is rejected.
            if (string.IsNullOrWhiteSpace(Label_Textbox.Text))
            {
                MessageBox.Show("Please enter a template label.",
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                Label_Textbox.Focus();
                return false;
            }

            // When editing, keeping the template's own label is allowed, since it would otherwise
            // match itself. Only a change to a label another entry already has is rejected.
            // Comparisons are exact and case-sensitive, so "Intro" and "intro" can both exist.
            if (_isEditMode && _editingTemplate != null)
            {
                if (_editingTemplate.label != Label_Textbox.Text &&
                    MainWindow.customEmailList.Any(e => e.label == Label_Textbox.Text))
                {
                    MessageBox.Show("A template with this label already exists. Please use a different label.",
                        "Duplicate Label", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Label_Textbox.Focus();
                    return false;
                }
            }
            else
            {
                // A new template may not reuse any existing label.
                if (MainWindow.customEmailList.Any(e => e.label == Label_Textbox.Text))
                {
                    MessageBox.Show("A template with this label already exists. Please use a different label.",
                        "Duplicate Label", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Label_Textbox.Focus();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the final body string to store/send, converting plain text to HTML if needed.
        /// </summary>
        private string GetMessageBody()
        {
            // With the box unticked, the text is stored and sent as typed and treated as HTML.
            if (!IsPlainText)
                return Message_Textbox.Text;

            return PlainTextToHtml(Message_Textbox.Text);
        }

        // ================= SAVE TEMPLATE =================

        private void SaveTemplateBTN_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateForm())
                return;

            // The button is disabled and relabelled for the duration of the save; the finally
            // block puts back the captured caption and re-enables it, even if an exception is
            // thrown.
            SaveTemplateBTN.IsEnabled = false;
            object originalContent = SaveTemplateBTN.Content;
            SaveTemplateBTN.Content = "Saving...";

            try
            {
                if (_isEditMode && _editingTemplate != null)
                {
                    // Update existing template
                    _editingTemplate.label = Label_Textbox.Text;
                    _editingTemplate.to = TO_Textbox.Text;
                    _editingTemplate.cc = CC_Textbox.Text;
                    _editingTemplate.subjectLine = Subject_Textbox.Text;
                    // GetMessageBody and IsPlainText read the same checkbox, so the stored body
                    // and its flag always agree.
                    _editingTemplate.message = GetMessageBody();
                    _editingTemplate.isPlainText = IsPlainText;                 // ← persist flag

                    // The edited object's fields changed but the collection did not, so the list
                    // is refreshed to show the new label.
                    EmailListBox.Items.Refresh();

                    MessageBox.Show("Template updated successfully!",
                        "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // Create new template
                    CustomEmailInfo newTemplate = new CustomEmailInfo
                    {
                        label = Label_Textbox.Text,
                        to = TO_Textbox.Text,
                        cc = CC_Textbox.Text,
                        subjectLine = Subject_Textbox.Text,
                        message = GetMessageBody(),
                        isPlainText = IsPlainText                               // ← persist flag
                    };

                    MainWindow.customEmailList.Add(newTemplate);

                    MessageBox.Show("Template saved successfully!",
                        "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                    UpdateTemplateCount();
                }

                // The save runs for both new and edited templates. If RunSave throws, the
                // in-memory change remains, the form is not cleared, and the error is shown below.
                MainWindow.MainWindowInstance.RunSave();
                ClearForm();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving template:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SaveTemplateBTN.IsEnabled = true;
                SaveTemplateBTN.Content = originalContent;
            }
        }

        // ================= EMAIL DEBUG LOGGER =================

        private Action<string> CreateEmailDebugLogger()
        {
            // Each call to the returned action appends one line to a fixed file in the user's temp
            // folder, opening and closing the file every time. An example line is "14:03:07.125 |
            // T1 | msg".
            string logFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LittleHelper_EmailDebug.log");
            return (msg) =>
            {
                string line = $"{System.DateTime.Now:HH:mm:ss.fff} | T{System.Threading.Thread.CurrentThread.ManagedThreadId} | {msg}";
                System.IO.File.AppendAllText(logFile, line + System.Environment.NewLine);
            };
        }

        // ================= TEST EMAIL =================

        private async void TestEmailBTN_Click(object sender, RoutedEventArgs e)
        {
            // Testing runs the same checks as saving, including the unique-label check, even
            // though nothing is stored.
            if (!ValidateForm())
                return;

            TestEmailBTN.IsEnabled = false;
            object originalContent = TestEmailBTN.Content;
            TestEmailBTN.Content = "Creating...";

            try
            {
                string toRecipients = TO_Textbox.Text ?? "";
                string ccRecipients = CC_Textbox.Text ?? "";
                string subject = Subject_Textbox.Text ?? "";
                // The test uses the same body that saving would store, so plain-text templates are
                // sent as their HTML conversion.
                string body = GetMessageBody();   // ← already converted if plain text

                string[] toList = toRecipients.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                              .Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                string[] ccList = ccRecipients.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                              .Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();

                // The handler awaits, so the window stays responsive while the compose call runs.
                // The job info is passed with ?. and is null when MainWindowInstance is null.
                await LittleHelper.Scripts.EmailTemplateHelper.RunOnStaThreadAsync(() =>
                {
                    // A standalone compose window, so the user can quickly verify rendering.
                    RalreNia.CreateCustomEmail(toList, ccList, subject, body,
                        MainWindow.MainWindowInstance?.currentJobInfo);
                }, timeoutMs: 10_000);

                MessageBox.Show("Test email created successfully! Check your default email client.",
                    "Test Email", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (TimeoutException tex)
            {
                // A timeout gets its own warning with a hint; any other failure falls through to
                // the general error below.
                MessageBox.Show($"{tex.Message}\n\nTip: your email client may be showing a modal prompt behind other windows.",
                    "Test Email", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating test email:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                TestEmailBTN.IsEnabled = true;
                TestEmailBTN.Content = originalContent;
            }
        }

        // ================= DELETE TEMPLATE =================

        private void DeleteTemplateBTN_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens without a selection; the button is disabled in that case anyway.
            if (EmailListBox.SelectedItem is CustomEmailInfo selectedTemplate)
            {
                MessageBoxResult result = MessageBox.Show(
                    $"Are you sure you want to delete the template '{selectedTemplate.label}'?",
                    "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // The template is removed and saved first, then ClearForm drops the selection
                    // and leaves edit mode, so the form never refers to the deleted object.
                    MainWindow.customEmailList.Remove(selectedTemplate);
                    MainWindow.MainWindowInstance.RunSave();

                    UpdateTemplateCount();
                    ClearForm();

                    MessageBox.Show("Template deleted successfully.",
                        "Deleted", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        // ================= INFO & CLOSE =================

        private void PlaceholderInfoBTN_Click(object sender, RoutedEventArgs e)
        {
            // Static help text, shown in a modal message box.
            string message =
                "PLACEHOLDER FIELD INFORMATION\r\n\r\n" +
                "Available Placeholders:\r\n\r\n" +
                "{JobNumber}\r\n" +
                "{JobClient}\r\n" +
                "{JobScope}\r\n" +
                "{JobAddress}\r\n" +
                "{JobName}\r\n" +
                "{JobFolder}\r\n" +
                "{FolderDescription}\r\n\r\n" +
                "Forms:\r\n" +
                "{F15Scope}\r\n" +
                "{F15Standards}\r\n" +
                "{F15ReferencedDoc}\r\n" +
                "{F12Scope}\r\n\r\n" +
                "Dates:\r\n" +
                "{Today}\r\n" +
                "{TodayLong}\r\n" +
                "{Year}\r\n\r\n" +
                "Example:\r\n" +
                "Subject: Project {JobNumber} – {JobClient}\r\n\r\n" +
                "How to Use:\r\n" +
                "1. Type placeholders directly in your Subject or Message fields\r\n" +
                "2. When sending the email, placeholders will be replaced with actual job data\r\n" +
                "3. If no job is selected, placeholders will be replaced with empty strings\r\n" +
                "4. Example: 'Project " + "{1}" + " for " + "{0}" + "' becomes 'Project 12345 for ABC Company'\r\n\r\n" +
                "Tips:\r\n" +
                "• You can use multiple placeholders in the same template\r\n" +
                "• Placeholders work in both Subject and Message fields\r\n" +
                "• HTML formatting is supported in the Message field\r\n" +
                "• To, CC fields are optional — Outlook will open a draft you can address manually\r\n" +
                "• Use semicolons (;) to separate multiple email addresses\r\n" +
                "• Templates work with or without job data";
            MessageBox.Show(message, "Placeholder Information", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void PlacHolderInfo_Click(object sender, RoutedEventArgs e)
        {
            // Setting the owner keeps the reference window tied to this one; Show opens it without
            // blocking, so the form can still be edited.
            var win = new PlaceholderReferenceWindow();
            win.Owner = this;
            win.Show();
        }
    }
}
