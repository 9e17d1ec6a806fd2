/*
 * Labelled link to a file or folder; typeText reports Folder or File from isFolder.
 */
namespace LittleHelper
{
    public class QuickFileLink
    {
        public string label { get; set; }
        public string path { get; set; }
        public bool isFolder { get; set; }

        public string typeText => isFolder ? "Folder" : "File";
    }
}
