/*
 * Finds a job's folder on disk from its number, working from two sets of data. The first is a list
 * of container folders, built by walking each configured root down to a fixed depth. The second is
 * a map from job number to folder, filled on demand by searching the containers, or all at once by
 * a full rescan of their subfolders. Both sets live in memory and are saved together as one JSON
 * file, which LoadIfExists reads back at startup. Searches need the container list, either built
 * by BuildContainersOnly (which both refresh methods run first) or loaded from the file; without
 * it they log and return an empty string, which is the not-found result throughout. Most
 * file-system failures go to the optional log callback instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// JobFolderCache
    /// - Caches container folders (e.g. 25xxx, 25xxx.01-154, ...) and found job folders to a JSON file under ApplicationData
    /// - Loads the cache on startup
    /// - On-demand search inside containers for a specific job number (no big preload)
    ///
    /// Notes:
    /// - Uses .NET Framework friendly JSON persistence (DataContractJsonSerializer) to avoid System.Text.Json dependency issues.
    /// </summary>
    public sealed class JobFolderCache
    {
        // ---------------- Options ----------------

        /// <summary>
        /// Root scan entry with its own depth.
        /// Example: new RootEntry(@"H:\Projects", 3)
        /// </summary>
        public sealed class RootEntry
        {
            public string Path { get; set; }
            /// <summary>
            /// A MaxDepth of 1 or less makes the root folder itself the only container (see
            /// BuildContainersOnly).
            /// </summary>
            public int MaxDepth { get; set; }

            public RootEntry() { }

            public RootEntry(string path, int maxDepth)
            {
                Path = path;
                MaxDepth = maxDepth;
            }
        }

        public sealed class Options
        {
            /// <summary>
            /// New: Roots with individual MaxDepth. If provided, this takes priority over Roots/MaxDepth.
            /// </summary>
            public List<RootEntry> RootEntries { get; set; } = new List<RootEntry>();

            /// <summary>
            /// Legacy: Root paths (absolute). Example: @"M:\ProjectsECM"
            /// Kept for backwards-compat: if RootEntries is empty, we convert Roots -> RootEntries using MaxDepth.
            /// </summary>
            public List<string> Roots { get; set; } = new List<string>();

            /// <summary>
            /// Scan depth starting at the root folder (root = 0).
            /// NOTE: This meaning is preserved:
            ///  - depth=3 means scan root, then go down 2 levels to build container paths.
            /// </summary>
            public int MaxDepth { get; set; } = 3;

            /// <summary>
            /// Cache file path. Defaults to %AppData%\Little Helper\job_cache.json
            /// </summary>
            public string CacheFilePath { get; set; } = DefaultCacheFilePath();

            /// <summary>Skip folders whose name contains any of these keywords (case-insensitive).</summary>
            public List<string> SkipNameContains { get; set; } = new List<string>
            {
                "archive", "old", "zzz", "temp", "$recycle", "recycle", "system volume information"
            };

            /// <summary>
            /// Extracts container job number from a folder name.
            /// Default: leading digits (>=4) e.g. "25509" or "25509.01-154".
            /// For Template 51 style folders, inject your own regex.
            /// </summary>
            public Func<string, string> ExtractJobNumber { get; set; } = DefaultExtractJobNumber;

            /// <summary>
            /// If RootEntries has any entries, it alone is used, and entries with a null or blank
            /// path are dropped; when all of them are blank the result is empty and Roots is not
            /// consulted. The legacy Roots each receive the shared MaxDepth.
            /// </summary>
            internal List<RootEntry> EffectiveRoots()
            {
                if (RootEntries != null && RootEntries.Count > 0)
                    return RootEntries.Where(r => !string.IsNullOrWhiteSpace(r?.Path)).ToList();

                // Legacy conversion: Roots + global MaxDepth
                return (Roots ?? new List<string>())
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Select(p => new RootEntry(p, MaxDepth))
                    .ToList();
            }
        }

        // ---------------- Progress ----------------

        public sealed class CacheProgress
        {
            /// <summary>
            /// Besides the two stages listed, the full rescan reports "RefreshingJobs".
            /// </summary>
            public string Stage { get; set; }            // "BuildingContainers", "Searching", ...
            public string Root { get; set; }
            public string CurrentPath { get; set; }
            /// <summary>
            /// Counts every candidate or container visited, including those later skipped because
            /// they are missing or filtered by name.
            /// </summary>
            public int ContainersScanned { get; set; }   // how many containers we scanned
            public int JobsFound { get; set; }
        }

        // ---------------- Persisted Model ----------------

        [DataContract]
        private sealed class PersistedCache
        {
            /// <summary>
            /// The JSON keeps only keys and values. LoadIfExists copies them into _jobToPath, which
            /// supplies its own case-insensitive comparer.
            /// </summary>
            [DataMember]
            public DateTime CreatedUtc { get; set; }

            [DataMember]
            public Dictionary<string, string> JobToPath { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            [DataMember]
            public List<string> Containers { get; set; } = new List<string>();
        }

        // ---------------- State ----------------

        private readonly Options _opt;
        /// <summary>
        /// Keys are job numbers. RefreshForJobNumber and RefreshAllJobs store digits-only forms,
        /// while FindOrDedupe stores the string exactly as it was passed in.
        /// </summary>
        private readonly Dictionary<string, string> _jobToPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ordered by root in configured order, then by enumeration order; both searches walk this
        /// list from the end backwards.
        /// </summary>
        private readonly List<string> _containers = new List<string>();
        /// <summary>
        /// MinValue marks a cache that has never been built or loaded; Save writes the current time
        /// in its place.
        /// </summary>
        private DateTime _createdUtc = DateTime.MinValue;

        public JobFolderCache(Options options)
        {
            _opt = options ?? throw new ArgumentNullException(nameof(options));
            // Creating the folder up front means the later write in Save does not fail because the
            // directory is missing.
            EnsureDirectoryExists(_opt.CacheFilePath);
        }

        public bool CacheFileExists() => File.Exists(_opt.CacheFilePath);

        public string GetCacheFilePathForDebug() => _opt.CacheFilePath;

        public int ContainerCount => _containers.Count;
        public int CachedJobCount => _jobToPath.Count;

        // ------------------------------------------------------
        // Maintenance
        // ------------------------------------------------------
        public void ClearCacheFile(Action<string> log = null)
        {
            try
            {
                // In-memory state is cleared even when the file delete below fails.
                _containers.Clear();
                _jobToPath.Clear();
                _createdUtc = DateTime.MinValue;

                if (File.Exists(_opt.CacheFilePath))
                {
                    File.Delete(_opt.CacheFilePath);
                    log?.Invoke("[JobCache] Cache file deleted.");
                }
                else
                {
                    log?.Invoke("[JobCache] No cache file to delete.");
                }
            }
            catch (Exception ex)
            {
                log?.Invoke("[JobCache] Failed to delete cache file: " + ex);
            }
        }

        // ------------------------------------------------------
        // Load / Save
        // ------------------------------------------------------
        public bool LoadIfExists(Action<string> log = null)
        {
            var path = _opt.CacheFilePath;
            if (!File.Exists(path))
            {
                log?.Invoke("[JobCache] No cache file found: " + path);
                return false;
            }

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                var pc = Deserialize<PersistedCache>(json);
                // If deserialization yields nothing, the in-memory state is left untouched.
                if (pc == null) return false;

                // A file without a timestamp is treated as created now.
                _createdUtc = pc.CreatedUtc == DateTime.MinValue ? DateTime.UtcNow : pc.CreatedUtc;

                // The lists are cleared before filling, so loading replaces the current state and
                // does not merge into it.
                _containers.Clear();
                if (pc.Containers != null)
                    _containers.AddRange(pc.Containers.Where(c => !string.IsNullOrWhiteSpace(c)));

                _jobToPath.Clear();
                if (pc.JobToPath != null)
                {
                    foreach (var kv in pc.JobToPath)
                        _jobToPath[kv.Key] = kv.Value;
                }

                log?.Invoke($"[JobCache] Loaded. Containers={_containers.Count:n0}, Jobs={_jobToPath.Count:n0}");
                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke("[JobCache] Failed to load cache: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Build ONLY containers under configured roots, up to Options.MaxDepth, saved to JSON, loaded at startup.
        /// Supports different MaxDepth per root (RootEntries).
        ///
        /// Depth semantics preserved:
        /// - MaxDepth=3 means scan root and go down 2 levels, collecting container folders at the last scanned level.
        ///   (So containerDepth = MaxDepth - 1)
        /// </summary>
        public void BuildContainersOnly(IProgress<CacheProgress> progress = null, Action<string> log = null)
        {
            var roots = _opt.EffectiveRoots();
            if (roots.Count == 0)
                throw new InvalidOperationException("JobFolderCache.Options has no roots configured (RootEntries and Roots are both empty).");

            // Only the container list is rebuilt here; the job map is kept and saved along with
            // the new containers.
            _createdUtc = DateTime.UtcNow;
            _containers.Clear();

            int scanned = 0;

            foreach (var re in roots)
            {
                var root = re.Path;
                int maxDepth = re.MaxDepth;
                // Example: MaxDepth 3 gives containerDepth 2, so the folders two levels down
                // (root\A\B) become containers; MaxDepth 1 or below gives 0, and the root itself
                // is the only candidate.
                int containerDepth = Math.Max(0, maxDepth - 1);

                if (!Directory.Exists(root))
                {
                    log?.Invoke("[JobCache] Root missing: " + root);
                    continue;
                }

                log?.Invoke($"[JobCache] Building containers. Root={root}, depth={maxDepth}, containerDepth={containerDepth}");

                var candidates = containerDepth == 0
                    ? new List<string> { root }
                    : EnumerateDirectoriesAtDepth(root, containerDepth).ToList();

                foreach (var c in candidates)
                {
                    scanned++;

                    // A candidate can vanish between enumeration and this check.
                    if (!Directory.Exists(c)) continue;

                    var name = Path.GetFileName(c);
                    // Only the container's own name is tested, so a container below a parent
                    // folder named "archive" is still kept.
                    if (ShouldSkipByName(name)) continue;

                    _containers.Add(c);

                    // A report goes out only when the 200th, 400th and so on candidate is actually
                    // kept, since skipped candidates leave the loop before this point.
                    if (scanned % 200 == 0)
                    {
                        progress?.Report(new CacheProgress
                        {
                            Stage = "BuildingContainers",
                            Root = root,                 // keep shape
                            CurrentPath = c,
                            ContainersScanned = scanned,
                            JobsFound = _jobToPath.Count
                        });
                    }
                }
            }

            log?.Invoke($"[JobCache] Containers built. Count={_containers.Count:n0}");
            // Saving right away lets the next startup load these containers without walking the
            // roots again.
            Save(log);
        }

        public string TryGet(string jobNumber)
        {
            // Reduces the input to its digits, e.g. "J-25509 A" becomes "25509", so it matches the
            // normalized keys.
            jobNumber = NormalizeJobNumber(jobNumber);
            if (string.IsNullOrWhiteSpace(jobNumber)) return "";

            if (_jobToPath.TryGetValue(jobNumber, out var p))
            {
                if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
                    return p;

                // The stale entry is dropped from memory only; nothing is saved here.
                _jobToPath.Remove(jobNumber); // stale entry cleanup
            }

            return "";
        }

        /// <summary>
        /// Returns a folder path for jobNumber: from the cached mapping if it still exists,
        /// otherwise the best match found in the containers (which is then cached).
        /// </summary>
        public string FindOrDedupe(string jobNumber, IProgress<CacheProgress> progress = null, Action<string> log = null)
        {
            // Unlike TryGet, the job number is used as given, for the lookup, the search pattern
            // and the stored key.
            if (string.IsNullOrWhiteSpace(jobNumber)) return "";

            if (_jobToPath.TryGetValue(jobNumber, out var p))
            {
                if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
                {
                    log?.Invoke("[JobCache] Found in cache: " + p);
                    return p;
                }
            }

            // Reached on a cache miss, or when the cached folder no longer exists; a hit
            // overwrites the old entry and is saved at once.
            var found = SearchContainersForJobBestMatch(jobNumber, progress, log);
            if (!string.IsNullOrEmpty(found))
            {
                _jobToPath[jobNumber] = found;
                Save(log);
                return found;
            }

            return "";
        }

        /// <summary>
        /// Returns the first folder matching jobNumber, by wildcard name or by extracted job number.
        /// </summary>
        private string SearchContainersForJob(string jobNumber, IProgress<CacheProgress> progress, Action<string> log)
        {
            // Returns the first hit and does not compare candidates; RefreshForJobNumber relies on
            // it after a rebuild.
            if (_containers.Count == 0)
            {
                log?.Invoke("[JobCache] No containers loaded. Run BuildContainersOnly first.");
                return "";
            }

            int scanned = 0;

            // important: check later containers first (reverse loop)
            for (int i = _containers.Count - 1; i >= 0; i--)
            {
                var c = _containers[i];
                scanned++;

                // Reports on every tenth container visited, whether or not it still exists.
                if (scanned % 10 == 0)
                {
                    progress?.Report(new CacheProgress
                    {
                        Stage = "Searching",
                        Root = "",
                        CurrentPath = c,
                        ContainersScanned = scanned,
                        JobsFound = _jobToPath.Count
                    });
                }

                if (string.IsNullOrWhiteSpace(c) || !Directory.Exists(c)) continue;

                try
                {
                    // First pass: any direct subfolder whose name contains the job number, using
                    // the platform's wildcard matching; the first one returned wins.
                    var match = Directory
                        .EnumerateDirectories(c, "*" + jobNumber + "*", SearchOption.TopDirectoryOnly)
                        .FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(match) && Directory.Exists(match))
                    {
                        log?.Invoke("[JobCache] ✅ Found (wildcard): " + match);
                        return match;
                    }

                    // Second pass: a subfolder whose extracted, digits-only number equals
                    // jobNumber exactly, which needs jobNumber to be digits-only already.
                    var byNumber = Directory
                        .EnumerateDirectories(c, "*", SearchOption.TopDirectoryOnly)
                        .FirstOrDefault(d =>
                        {
                            var folderName = Path.GetFileName(d);
                            var extractedJobNo = NormalizeJobNumber(SafeExtractJobNumber(folderName));
                            return string.Equals(extractedJobNo, jobNumber, StringComparison.Ordinal);
                        });

                    if (!string.IsNullOrWhiteSpace(byNumber) && Directory.Exists(byNumber))
                    {
                        log?.Invoke("[JobCache] ✅ Found (pattern match): " + byNumber);
                        return byNumber;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // skip
                }
                catch (IOException)
                {
                    // skip
                }
                catch (Exception ex)
                {
                    log?.Invoke("[JobCache] SearchContainersForJob error: " + ex.Message);
                }
            }

            log?.Invoke("[JobCache] ❌ Not found: " + jobNumber);
            return "";
        }

        // ---------------- Container matching helpers ----------------

        /// <summary>
        /// Searches containers (from your JSON cache) and returns the best folder for jobNumber.
        /// Prefers folders whose name starts with the job number (see ScoreMatch).
        /// </summary>
        private string SearchContainersForJobBestMatch(string jobNumber, IProgress<CacheProgress> progress, Action<string> log)
        {
            if (_containers.Count == 0)
            {
                log?.Invoke("[JobCache] No containers loaded. Run BuildContainersOnly first.");
                return "";
            }

            // A score must be strictly greater to replace the current best, so among equal scores
            // the first one found is kept, which lies in the later container.
            string best = "";
            int bestScore = 0;

            int scanned = 0;

            // reverse loop so later containers checked first
            for (int i = _containers.Count - 1; i >= 0; i--)
            {
                var c = _containers[i];
                scanned++;

                if (scanned % 10 == 0)
                {
                    progress?.Report(new CacheProgress
                    {
                        Stage = "Searching",
                        CurrentPath = c,
                        ContainersScanned = scanned,
                        JobsFound = _jobToPath.Count
                    });
                }

                if (string.IsNullOrWhiteSpace(c) || !Directory.Exists(c)) continue;

                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(c, "*" + jobNumber + "*", SearchOption.TopDirectoryOnly))
                    {
                        // Example for job 25100: "25100 Smith" scores 3, "A-25100" scores 2 (its
                        // digits are exactly 25100), and "A25100-2" scores 1 (its digits 251002
                        // differ).
                        var score = ScoreMatch(Path.GetFileName(sub), jobNumber);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = sub;
                            log?.Invoke($"[JobCache] New best match (score={score}): {sub}");
                        }
                        // A score of 3 cannot be beaten, so this stops the inner loop and the
                        // check below stops the outer one.
                        if (bestScore == 3) break; // Early exit on strong match
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // skip
                }
                catch (IOException)
                {
                    // skip
                }
                catch (Exception ex)
                {
                    log?.Invoke("[JobCache] Search error: " + ex.Message);
                }

                // Early exit for a strong match
                if (bestScore == 3) break;
            }

            if (!string.IsNullOrEmpty(best))
                log?.Invoke($"[JobCache] ✅ Best match (score={bestScore}): {best}");
            else
                log?.Invoke("[JobCache] ❌ Not found: " + jobNumber);

            return best;
        }

        /// <summary>
        /// Rebuilds the containers, then searches for ONE job number and stores the result (in-memory + cache file).
        /// </summary>
        public void RefreshForJobNumber(string jobNumber, IProgress<CacheProgress> progress = null, Action<string> log = null)
        {
            // Normalizes first, so the stored key is digits-only.
            jobNumber = NormalizeJobNumber(jobNumber);
            if (string.IsNullOrWhiteSpace(jobNumber)) return;

            log?.Invoke("[JobCache] RefreshForJobNumber started. Job=" + jobNumber);

            // Walks all roots again before searching, which can be slow on large shares.
            BuildContainersOnly(progress, log);

            var found = SearchContainersForJob(jobNumber, progress, log);
            if (!string.IsNullOrEmpty(found))
            {
                _jobToPath[jobNumber] = found;
                Save(log);
                log?.Invoke("[JobCache] Found after refresh: " + found);
            }
            else
            {
                log?.Invoke("[JobCache] Still not found after refresh.");
            }
        }

        /// <summary>
        /// Full refresh: rebuild containers, then rebuild mapping entirely from their subfolders.
        /// </summary>
        public void RefreshAllJobs(IProgress<CacheProgress> progress = null, Action<string> log = null)
        {
            log?.Invoke("[JobCache] Full refresh started.");

            // Step 1: Rebuild container list with scheduled roots/depth
            BuildContainersOnly(progress, log);

            // Step 2: Rebuild mapping from container folders
            _jobToPath.Clear();
            // The map is emptied only after the container rebuild, because BuildContainersOnly
            // throws before anything changes when no roots are configured.
            int scanned = 0;
            int found = 0;

            foreach (var c in _containers)
            {
                scanned++;

                // Reports on every fifth container.
                if (scanned % 5 == 0)
                {
                    progress?.Report(new CacheProgress
                    {
                        Stage = "RefreshingJobs",
                        Root = "",
                        CurrentPath = c,
                        ContainersScanned = scanned,
                        JobsFound = found
                    });
                }

                if (!Directory.Exists(c)) continue;

                string[] subs;
                // Unreadable containers are skipped without logging.
                try { subs = Directory.GetDirectories(c); }
                catch { continue; }

                foreach (var sub in subs)
                {
                    var jobNoFolder = Path.GetFileName(sub);
                    if (string.IsNullOrWhiteSpace(jobNoFolder)) continue;

                    // With the default extractor, "25509 Smith" maps to "25509", while a subfolder
                    // without four or more leading digits is not mapped at all.
                    var normalized = NormalizeJobNumber(SafeExtractJobNumber(jobNoFolder));
                    if (string.IsNullOrWhiteSpace(normalized)) continue;

                    // The first folder seen for a number is kept. Containers are walked forward
                    // here, while both searches walk them backwards, so they can prefer different
                    // folders.
                    if (!_jobToPath.ContainsKey(normalized))
                    {
                        _jobToPath[normalized] = sub;
                        found++;
                    }
                }
            }

            Save(log);
            log?.Invoke($"[JobCache] Full refresh done. Containers={scanned:n0}, Jobs={found:n0}");
        }

        // ---------------- Internals ----------------

        private void Save(Action<string> log)
        {
            try
            {
                // Copies of the list and map are serialized, with the creation time defaulting to
                // now.
                var pc = new PersistedCache
                {
                    CreatedUtc = _createdUtc == DateTime.MinValue ? DateTime.UtcNow : _createdUtc,
                    Containers = _containers.ToList(),
                    JobToPath = new Dictionary<string, string>(_jobToPath, StringComparer.OrdinalIgnoreCase)
                };

                var json = Serialize(pc);
                // Overwrites the whole file each time.
                File.WriteAllText(_opt.CacheFilePath, json, Encoding.UTF8);

                log?.Invoke("[JobCache] Saved to: " + _opt.CacheFilePath);
            }
            catch (Exception ex)
            {
                log?.Invoke("[JobCache] Save failed: " + ex);
            }
        }

        private bool ShouldSkipByName(string name)
        {
            // An empty name is never skipped; Path.GetFileName returns an empty name for a drive
            // root such as "H:\".
            if (string.IsNullOrEmpty(name)) return false;

            foreach (var keyword in _opt.SkipNameContains)
            {
                if (string.IsNullOrWhiteSpace(keyword)) continue;
                // A plain substring test, so "old" also skips names such as "Golden" or "Holder".
                if (name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private string SafeExtractJobNumber(string folderName)
        {
            // Any exception from a custom extractor becomes "", so that folder is treated as
            // having no job number.
            try { return _opt.ExtractJobNumber(folderName); }
            catch { return ""; }
        }

        private static string NormalizeJobNumber(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "";
            // char.IsDigit also accepts digits from other Unicode scripts, not only 0 to 9.
            return new string(input.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Walks the tree level by level and yields only the folders at exactly the given depth;
        /// branches shorter than that depth add nothing, and folders that cannot be read are
        /// skipped. Each level is held in memory as a whole.
        /// </summary>
        private IEnumerable<string> EnumerateDirectoriesAtDepth(string root, int depth)
        {
            if (depth <= 0) yield break;

            var current = new List<string> { root };
            for (int level = 0; level < depth; level++)
            {
                var next = new List<string>();
                foreach (var dir in current)
                {
                    string[] subs;
                    try { subs = Directory.GetDirectories(dir); }
                    catch { continue; }

                    foreach (var s in subs)
                        next.Add(s);
                }

                current = next;
                if (current.Count == 0) yield break;
            }

            foreach (var d in current)
                yield return d;
        }

        private static void EnsureDirectoryExists(string filePath)
        {
            // GetDirectoryName returns null for a root path, which the check below allows for.
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        // ---------------- JSON (.NET 4.8 safe) ----------------

        private static string Serialize<T>(T obj)
        {
            // This serializer writes the dictionary as an array of Key/Value objects rather than
            // as a plain JSON object.
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static T Deserialize<T>(string json) where T : class
        {
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // The "as" cast returns null when the result is not a T, and LoadIfExists treats
                // that as a failed load.
                return ser.ReadObject(ms) as T;
            }
        }

        /// <summary>
        /// Optional leading whitespace, then four or more digits: "25509.01-154" gives "25509",
        /// while "123 Main" gives "".
        /// </summary>
        private static string DefaultExtractJobNumber(string folderName)
        {
            // Default: leading digits >= 4
            var m = Regex.Match(folderName ?? "", @"^\s*(\d{4,})");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// ApplicationData is the per-user roaming folder, so each Windows user has a separate
        /// cache file.
        /// </summary>
        private static string DefaultCacheFilePath()
        {
            // %AppData%\Little Helper\job_cache.json
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Little Helper", "job_cache.json");
        }

        /// <summary>
        /// Scores how well a folder name matches a job number.
        /// Higher score = better match.
        /// Used by SearchContainersForJobBestMatch to prefer exact matches.
        /// </summary>
        private static int ScoreMatch(string folderName, string jobNumber)
        {
            // Scores range from 0 to 3: a prefix match beats an all-digits match, which beats a
            // plain contains match.
            if (string.IsNullOrWhiteSpace(folderName) || string.IsNullOrWhiteSpace(jobNumber))
                return 0;

            // Exact start match (e.g., "25100 ..." or "25100-01")
            if (folderName.StartsWith(jobNumber, StringComparison.OrdinalIgnoreCase))
                return 3;

            // Take all digits of the name and compare
            var digitsOnly = new string(folderName.Where(char.IsDigit).ToArray());
            // Ignoring case has no effect here, because both sides consist only of digits.
            if (string.Equals(digitsOnly, jobNumber, StringComparison.OrdinalIgnoreCase))
                return 2;

            // Contains as a weak fallback
            if (folderName.IndexOf(jobNumber, StringComparison.OrdinalIgnoreCase) >= 0)
                return 1;

            return 0;
        }
    }
}
