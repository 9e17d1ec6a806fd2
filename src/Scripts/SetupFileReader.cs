/*
 * Loads optional setup defaults from Setup/setup.json beside the running assembly, returning null
 * when the file is missing or when reading or parsing throws, so callers must treat null as no
 * defaults.
 */
#nullable disable
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using Newtonsoft.Json;

namespace LittleHelper.Scripts
{
    public class SetupDefaults
    {
        public List<ProjectRoot> ProjectRoots { get; set; }
        public string CorrespondenceSubPath { get; set; }
        public string QASubPath { get; set; }
        public List<SubFolderShortcutDefinition> SubFolderShortcuts { get; set; }
        public List<CustomVarDefinition> CustomVarDefinitions { get; set; }
    }
    public static class SetupFileReader
    {
        /// <summary>
        /// Resolved once when the class is first used, relative to the assembly's folder rather
        /// than the working directory.
        /// </summary>
        private static readonly string SetupFilePath = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            "Setup", "setup.json");

        public static SetupDefaults TryLoad()
        {
            try
            {
                if (!File.Exists(SetupFilePath)) return null;
                string json = File.ReadAllText(SetupFilePath);
                return JsonConvert.DeserializeObject<SetupDefaults>(json);
            }
            catch { }
            return null;
        }
    }
}
