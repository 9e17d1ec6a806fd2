/*
 * Settings entry for a project root directory. ToString shows the directory, or "(no path)" when
 * it is blank.
 */
using System.IO;

namespace LittleHelper.Scripts
{
    public class ProjectRoot
    {
        public string Directory { get; set; } = "";
        public string ExampleJobFolder { get; set; } = "";
        public int MaxIndexDepth { get; set; }
        public override string ToString() => !string.IsNullOrWhiteSpace(Directory) ? Directory : "(no path)";
    }
}
