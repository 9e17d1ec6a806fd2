/*
 * Hosts a WebView2 browser on a project web app, opened either on its new-project page or on an
 * existing project's page, and collects project data from the JSON responses that page receives.
 * Callers set DeltekTarget, jobNumberRef and optionally sentJobFolderLocation before the window
 * loads. Each qualifying response is flattened into path/value pairs and passed to the shared
 * ProjectInfo. On close, the gathered fields are mapped into a StructuredProjectPayload and saved
 * as JSON through DataManager; in Create mode the project is also added to the timesheet's project
 * list.
 */
using LittleHelper.Scripts;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace LittleHelper.Prompts
{
    public partial class DeltekViewerPrompt : Window
    {
        /// <summary>
        /// "Create" opens the new-project page and, on save, adds the project to the timesheet
        /// list. "Grab" opens an existing project and may save into its job folder. Any other value
        /// loads no page. Must be set before Loaded fires.
        /// </summary>
        public string DeltekTarget;
        /// <summary>
        /// Used only in Grab mode, wrapped as "A" + job + ".00"; for example, "12345" becomes the
        /// project id "A12345.00".
        /// </summary>
        public string jobNumberRef;
        /// <summary>
        /// Used as the save root only in Grab mode; when it is null the file goes under the install
        /// folder instead.
        /// </summary>
        public string sentJobFolderLocation;

        /// <summary>
        /// Receives the fields from every captured response. Its AllFields count decides whether
        /// closing offers a save.
        /// </summary>
        private readonly ProjectInfo _project = new ProjectInfo();
        private readonly DataManager _data = new(null);

        public DeltekViewerPrompt()
        {
            InitializeComponent();
            // Both handlers are wired here; the browser setup and the close-time save depend on
            // them.
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        /// <summary>
        /// The WebView2 core has to be awaited before its settings or filters can be touched. Any
        /// failure during setup is shown in a message box instead of being thrown. The network hook
        /// is attached before the page source is set, so it is in place when the first navigation
        /// begins.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await Web.EnsureCoreWebView2Async();
                CoreWebView2 core = Web.CoreWebView2;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = true;
                core.Settings.AreDevToolsEnabled = true;
                core.Settings.IsWebMessageEnabled = true;

                // Register request filters, then observe responses.
                HookNetwork_FILTERED(core);

                // Load app (creation page / hybrid page).
                if (DeltekTarget == "Create")
                {
                    Web.Source = new Uri("https://obdelix.deltekfirst.com/Obdelix/app/#!Projects/view/project/new/~/create");
                }

                if (DeltekTarget == "Grab")
                {
                    // Builds the page id in the same "A<digits>.00" shape that ComputeIdShort
                    // later reduces back to digits.
                    Web.Source = new Uri("https://obdelix.deltekfirst.com/Obdelix/app/#!Projects/view/project/0/A" + jobNumberRef + ".00/hybrid");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Init error: " + ex.Message, "WebView2", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---------------- Network capture (filtered) ----------------

        private void HookNetwork_FILTERED(CoreWebView2 cwv2)
        {
            cwv2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.XmlHttpRequest);
            cwv2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Fetch);
            cwv2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);

            // Observe responses (safe, non-blocking).
            cwv2.WebResourceResponseReceived -= Cwv2_WebResourceResponseReceived_FILTERED;
            cwv2.WebResourceResponseReceived += Cwv2_WebResourceResponseReceived_FILTERED;
        }

        /// <summary>
        /// Called for every response. Sign-in and analytics hosts and "/login/" paths are skipped
        /// first; then only URLs containing the app's domain terms are read. The outer catch keeps
        /// a failure in one response, whether reading, decoding or applying, from escaping this
        /// async void handler.
        /// </summary>
        private async void Cwv2_WebResourceResponseReceived_FILTERED(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
                string url = e.Request.Uri ?? "";
                var response = e.Response;
                if (response == null) return;

                // Deny-list analytics/chat/auth noise to avoid weird endpoints that take this request receipt thing and discard it
                if (url.IndexOf("aptrinsic", StringComparison.OrdinalIgnoreCase) >= 0) return;
                if (url.IndexOf("microsoftonline", StringComparison.OrdinalIgnoreCase) >= 0) return;
                if (url.IndexOf("login.live.com", StringComparison.OrdinalIgnoreCase) >= 0) return;
                if (url.IndexOf("/login/", StringComparison.OrdinalIgnoreCase) >= 0) return;

                // Only read bodies that look like Deltek API traffic (optimisation, prevents slow code)
                bool isDeltek =
                    url.IndexOf("deltekfirst.com", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    url.IndexOf("vantagepoint", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    url.IndexOf("deltek", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!isDeltek)
                    return;

                // If reading the header fails, the content type stays empty and the shape of the
                // body alone decides the JSON check.
                string contentType = "";
                try { contentType = response.Headers.GetHeader("Content-Type") ?? ""; } catch { }

                // Non-blocking body read
                using var stream = await response.GetContentAsync();
                if (stream == null) return;

                using (var reader = new StreamReader(stream))
                {
                    var body = await reader.ReadToEndAsync();
                    if (string.IsNullOrEmpty(body)) return;

                    // A body counts as JSON when its trimmed text is wrapped in {} or [], or when
                    // the header says application/json; an HTML page served as text/html is
                    // dropped. If parsing fails, processing simply stops.
                    var trimmed = body.Trim();
                    bool looksLikeJson =
                        (trimmed.StartsWith("{") && trimmed.EndsWith("}")) ||
                        (trimmed.StartsWith("[") && trimmed.EndsWith("]")) ||
                        contentType.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (!looksLikeJson) return;

                    JsonDocument doc;
                    try
                    {
                        doc = JsonDocument.Parse(trimmed);
                    }
                    catch
                    {
                        return;
                    }

                    using (doc)
                    {
                        var root = doc.RootElement;
                        // Keys compare case-insensitively and FlattenJson assigns by key, so a
                        // later duplicate path overwrites an earlier one.
                        var flat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        FlattenJson(root, "", flat);

                        // 🔹 Exclude config blobs from project data
                        if (flat.Keys.Any(k => k.StartsWith("Config.", StringComparison.OrdinalIgnoreCase)))
                            return;

                        // Each response that passes the checks is handed over together with its
                        // source URL. The fields from every accepted response go to the same
                        // ProjectInfo instance.
                        _project.Apply(flat, url);
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // Swallow - no point in including for minor telemetry thing
            }
        }

        // ---------- Project snapshot save helper ----------

        private async void OnClosing(object? sender, CancelEventArgs e)
        {
            // If nothing was captured, the window closes without asking. In the prompt below, Yes
            // is the default button.
            if (_project.AllFields.Count == 0)
                return; // nothing worth dumping

            var saveResult = MessageBox.Show(
                "Save the structured project file before closing?",
                "Save Project",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.Yes);

            if (saveResult != MessageBoxResult.Yes)
                return;

            // Build the same structured payload
            string idShort;
            string projName;
            StructuredProjectPayload payload;
            // Building the payload is guarded, so an unexpected field shape is reported rather
            // than thrown. When no short id can be derived, the file name falls back to "project".
            // The project name is taken from the first record's "[0].Name".
            try
            {
                var tuple = BuildStructuredProjectPayload(_project);
                payload = tuple.Project;
                idShort = tuple.IdShort ?? "project";

                projName = _project.AllFields.TryGetValue("[0].Name", out var v)
                    ? v
                    : "";
            }
            catch (Exception exDump)
            {
                MessageBox.Show("Failed to build structured payload: " + exDump.Message,
                    "Project snapshot");
                return;
            }

            // Determine destination folder: job folder vs the app's "Generated Projects" subfolder
            string folder;

            // Only Grab mode with a job folder saves under that folder's "Little Helper"
            // subfolder. Create mode, or a missing folder, uses "Generated Projects" under the
            // install folder.
            if (sentJobFolderLocation != null && DeltekTarget == "Grab")
            {
                folder = sentJobFolderLocation + "\\Little Helper\\";
            }
            else
            {
                folder = Path.Combine(App.installedFolder, "Generated Projects");
            }

            // Filename: <ShortID>_DeltekInfo.json
            string outPath = Path.Combine(folder, idShort + "_DeltekInfo.json");

            // For example, id "A12345.00" produces "12345_DeltekInfo.json". A failed save is
            // reported and skips both the timesheet update and the success message.
            try
            {
                // Save directly as JSON
                await _data.SaveAsync(outPath, payload);
            }
            catch (Exception exSave)
            {
                MessageBox.Show("Failed to save project file: " + exSave.Message,
                    "Project snapshot");
                return;
            }

            // A new project is inserted at the top of the timesheet list, with its short id as job
            // number and its name marked as local.
            if (DeltekTarget == "Create")
            {
                ProjectListInfo track = new ProjectListInfo();
                track.JobNumber = idShort;
                track.JobDescription = "(Local) " + projName;
                App.main.TimeSheetInstance.projectListInfo.Insert(0, track);
            }

            MessageBox.Show("Saved structured project file:\n" + outPath,
                "Project saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---------- Structured payload builders ----------
        /// <summary>
        /// Build a structured project payload from the flat ProjectInfo fields + current index.
        /// This is where we hard-code expectations about the Deltek wire format.
        /// </summary>
        private static (StructuredProjectPayload Project, string IdShort) BuildStructuredProjectPayload(
            ProjectInfo project,
            int index = 0,
            string currency = "AUD")
        {
            // A null project returns an empty payload and a null id; the caller then uses
            // "project" as the file name.
            if (project == null)
                return (new StructuredProjectPayload(), null);

            // Every lookup reads the flattened keys of one array element. For example, index 0
            // with key "Name" reads "[0].Name", which is how FlattenJson names the items of a
            // top-level array.
            string Prefix(string key) => $"[{index}].{key}";
            string Get(string key) => project.AllFields.TryGetValue(Prefix(key), out var v) ? v : null;
            // First tries invariant culture without thousands separators, so "1234.50" parses as
            // 1234.50. If that fails, it retries with the current culture and separators allowed,
            // so "1,234.50" parses under an English culture. Blank or unparseable text gives null.
            decimal? GetDecimal(string key)
            {
                var raw = Get(key);
                if (string.IsNullOrWhiteSpace(raw)) return null;

                if (decimal.TryParse(raw,
                        System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var d))
                    return d;

                if (decimal.TryParse(raw,
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture,
                        out d))
                    return d;

                return null;
            }

            // WBS1 holds the full project id, which ComputeIdShort reduces to its digits.
            var id = Get("WBS1");
            var idShort = ComputeIdShort(id);

            // An explicit ContactName wins. Otherwise the first and last names are joined and
            // trimmed, so a lone last name "Smith" gives "Smith"; when both are missing, fullName
            // stays null.
            var first = Get("ContactFirstName");
            var last = Get("ContactLastName");
            var fullName = Get("ContactName") ?? ((string.IsNullOrEmpty(first) && string.IsNullOrEmpty(last))
                ? null
                : (first + " " + last).Trim());

            // Missing keys become null properties, revenue is null unless it parses, and currency
            // is the default passed in. _raw records the index and the total number of captured
            // fields across all records, not only those of this index.
            var payload = new StructuredProjectPayload
            {
                project = new StructuredProjectPayload.ProjectBlock
                {
                    id = id,
                    idShort = idShort,
                    name = Get("Name"),
                    longName = Get("LongName"),
                    category = Get("desc_CustProjectCategory")
                },
                client = new StructuredProjectPayload.ClientBlock
                {
                    name = Get("ClientName"),
                    address = Get("ClientAddress"),
                    primaryContact = new StructuredProjectPayload.PrimaryContactBlock
                    {
                        firstName = first,
                        lastName = last,
                        fullName = fullName
                    }
                },
                team = new StructuredProjectPayload.TeamBlock
                {
                    projectManager = new StructuredProjectPayload.PersonBlock
                    {
                        name = Get("ProjMgrName"),
                        email = Get("ProjMgrEmail")
                    },
                    principal = new StructuredProjectPayload.PersonBlock
                    {
                        name = Get("PrincipalName"),
                        email = Get("PrincipalEmail")
                    },
                    supervisor = new StructuredProjectPayload.PersonBlock
                    {
                        name = Get("SupervisorName"),
                        email = Get("SupervisorEmail")
                    },
                    biller = new StructuredProjectPayload.PersonBlock
                    {
                        name = Get("BillerName"),
                        email = Get("BillerEmail")
                    },
                    proposalManager = new StructuredProjectPayload.PersonBlock
                    {
                        name = Get("ProposalManagerName"),
                        email = Get("ProposalManagerEmail")
                    }
                },
                financials = new StructuredProjectPayload.FinancialsBlock
                {
                    revenue = GetDecimal("Revenue"),
                    currency = currency
                },
                _raw = new StructuredProjectPayload.RawBlock
                {
                    index = index,
                    count = project.AllFields.Count
                }
            };

            return (payload, idShort);
        }

        /// <summary>
        /// Extracts the digits of the project ID up to the first '.', skipping a leading non-digit prefix.
        /// Returns null if we can’t extract digits.
        /// </summary>
        private static string ComputeIdShort(string id)
        {
            // Traces: "A12345.00" skips the "A", collects 12345 and stops at the ".", giving
            // "12345". "12-34.5" gives "1234" because non-digits are skipped. "AB.1" gives null
            // because no digit comes before the ".".
            if (string.IsNullOrWhiteSpace(id))
                return null;

            // Only the first character is checked as a prefix; later non-digits are dropped by the
            // loop anyway.
            bool hasPrefix = !char.IsDigit(id[0]);
            var digits = new StringBuilder();

            for (int i = hasPrefix ? 1 : 0; i < id.Length; i++)
            {
                char c = id[i];
                if (c == '.') break;
                if (char.IsDigit(c)) digits.Append(c);
            }

            return digits.Length > 0 ? digits.ToString() : null;
        }

        // ---------------- JSON flattener (StartsWith paths) ----------------

        private static void FlattenJson(JsonElement el, string path, IDictionary<string, string> flat)
        {
            // Object properties get dotted keys and array items get [n] suffixes. For example,
            // {"a":{"b":[1,{"c":true}]}} gives "a.b[0]"="1" and "a.b[1].c"="true", and a root
            // array gives keys like "[0].Name". JSON nulls add no entry, and a scalar root adds
            // nothing because only objects and arrays are walked.
            switch (el.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var prop in el.EnumerateObject())
                    {
                        var nextPath = string.IsNullOrEmpty(path) ? prop.Name : path + "." + prop.Name;

                        if (IsScalar(prop.Value))
                        {
                            var s = JsonScalarToString(prop.Value);
                            if (s != null) flat[nextPath] = s;
                        }
                        else
                        {
                            FlattenJson(prop.Value, nextPath, flat);
                        }
                    }
                    break;

                case JsonValueKind.Array:
                    {
                        int idx = 0;
                        foreach (var item in el.EnumerateArray())
                        {
                            var nextPath = path + "[" + idx.ToString() + "]";

                            if (IsScalar(item))
                            {
                                var s = JsonScalarToString(item);
                                if (s != null) flat[nextPath] = s;
                            }
                            else
                            {
                                FlattenJson(item, nextPath, flat);
                            }
                            idx++;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Null counts as a scalar so it is never recursed into; JsonScalarToString then returns
        /// null for it and no entry is stored.
        /// </summary>
        private static bool IsScalar(JsonElement el)
        {
            return el.ValueKind == JsonValueKind.String ||
                   el.ValueKind == JsonValueKind.Number ||
                   el.ValueKind == JsonValueKind.True ||
                   el.ValueKind == JsonValueKind.False ||
                   el.ValueKind == JsonValueKind.Null;
        }

        /// <summary>
        /// Numbers keep their raw JSON text, so 1.50 stays "1.50", and booleans become the
        /// lowercase words "true" and "false".
        /// </summary>
        private static string JsonScalarToString(JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.String: return el.GetString();
                case JsonValueKind.Number: return el.ToString();
                case JsonValueKind.True: return "true";
                case JsonValueKind.False: return "false";
                case JsonValueKind.Null: return null;
                default: return null;
            }
        }
    }
}
