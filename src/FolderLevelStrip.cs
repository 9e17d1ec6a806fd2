/*
 * Data holder that pairs a label and folder path with its child folder paths.
 */
namespace LittleHelper
{
    public class FolderLevelStrip
    {
        public string label;
        public string folderPath;
        public string[] childFolderPaths;
    }
}
