/*
 * Plain settings holder for one saved custom email: its label, To, Cc and Bcc lists, subject,
 * body, and whether it goes out as plain text.
 */
namespace LittleHelper
{
    public class CustomEmailInfo
    {
        public bool isPlainText { get; set; } = false;

        public string label { get; set; } = "";

        public string to { get; set; } = "";

        public string cc { get; set; } = "";

        public string bcc { get; set; } = "";

        public string subjectLine { get; set; } = "";

        public string message { get; set; } = "";
    }
}
