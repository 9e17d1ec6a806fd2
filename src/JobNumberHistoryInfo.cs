/*
 * Pairs a job number with the folder name recorded for it.
 */
namespace LittleHelper
{
    public class JobNumberHistoryInfo
    {
        public string jobNumber { get; set; }
        public string folderName { get; set; }
    }
}
