using System.Collections.Generic;

namespace LittleHelper.Prompts
{
    public class ProjectInfo
    {
        /// <summary>URL of the most recent source whose fields were merged into this.</summary>
        public string LastSourceUrl { get; private set; }
        public Dictionary<string, string> AllFields { get; private set; } = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        
        /// <summary>
        /// Merges the given fields into this, adding/overwriting by field name.
        /// Returns true if the merged result differs from what was there before.
        /// </summary>
        public bool Apply(Dictionary<string, string> flat, string sourceUrl)
        {
            bool changed = false;
            // The source URL is recorded even when nothing changed, so it reflects the latest
            // Apply call rather than the latest change.
            LastSourceUrl = sourceUrl;
            // Fields absent from the flat dictionary are kept; Apply never removes anything. An
            // empty dictionary returns false.
            foreach (var kv in flat)
            {
                // A key is written only when it is new or its value differs, so re-applying
                // identical fields returns false. Keys match ignoring case, so "Name" overwrites
                // "name".
                if (!AllFields.TryGetValue(kv.Key, out var existing) || existing != kv.Value)
                {
                    AllFields[kv.Key] = kv.Value;
                    changed = true;
                }
            }
            return changed;
        }
    }
}
