/*
 * Runs the Project space tab for the loaded job. RefreshProjectSpace fills the job details and
 * who's-who panels from _currentJobInfo. When a company database is linked, it also finds the
 * job's project record and reads the forecast from the project's detail JSON. It then lists the
 * phases, the issued drawings and the job's timesheet log, with a cost summary from JobCost. The
 * record and forecast are cached in _psProject and _psForecast; the phase and gate handlers change
 * the forecast and write it back as the Forecast property of that JSON. Handlers that change the
 * job info save it through RalreNia.SaveProjectJobInfo and then refresh. NeedJob and NeedPhase
 * stop actions that lack a validated job or a selected phase.
 */
using LittleHelper.Data;
using LittleHelper.Scripts;
using LittleHelper.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace LittleHelper.Prompts
{
    public partial class TimeSheetPrompt
    {
        /// <summary>
        /// The company database project whose job number equals the loaded job's. It is null when
        /// there is no match or no database, and it is reset and reloaded by each refresh.
        /// </summary>
        private ProjectRecord _psProject;
        /// <summary>
        /// The forecast read from _psProject's detail JSON. Handlers change this object and
        /// serialise it back into that project's JSON, so it has to come from the same refresh as
        /// _psProject.
        /// </summary>
        private ForecastData _psForecast;

        private void ProjectSpaceTab_Loaded(object sender, RoutedEventArgs e) => RefreshProjectSpace();
        private void ProjectSpaceRefresh_Click(object sender, RoutedEventArgs e) => RefreshProjectSpace();

        /// <summary>Shows the loaded job's details, who's who, forecast phases and booked time.</summary>
        private void RefreshProjectSpace()
        {
            var ji = _currentJobInfo;
            PS_Job_TB.Text = ji == null ? "No job loaded." : $"{ji.jobNumber}  {ji.jobName}";
            PI_JobAddress_TB.Text = ji?.jobAddress ?? "";
            PI_JobPostcode_TB.Text = ji?.jobPostcode ?? "";
            PI_JobLot_TB.Text = ji?.jobLotAddress ?? "";
            PI_JobCouncil_TB.Text = ji?.jobCouncil ?? "";
            PI_JobScope_TB.Text = ji?.F15Scope ?? "";
            PI_IssuedFolder_TB.Text = ji?.IssuedFolderPath ?? "";
            Who_Client_CompanyName_TB.Text = ji?.jobClient ?? "";
            // Clearing first makes the panel rebuild even when the same WhoCategories collection
            // is given again.
            Who_CategoriesPanel.ItemsSource = null;
            Who_CategoriesPanel.ItemsSource = ji?.WhoCategories;
            // Cleared before the database checks, so an early return leaves nothing from a
            // previously loaded job.
            _psProject = null; _psForecast = null;
            PS_Phase_CMB.ItemsSource = null; PS_Issued_IC.ItemsSource = null; PS_TimeLog_IC.ItemsSource = null;
            if (Repo == null || ji == null) { PS_TimeSummary_TB.Text = Repo == null ? "No company database linked." : ""; return; }
            // The search can return other matches, so the exact job number is picked. Archived
            // projects are searched too, so an archived job still shows.
            _psProject = Repo.GetProjects(showArchived: true, search: ji.jobNumber).FirstOrDefault(p => p.JobNumber == ji.jobNumber);
            // A missing DetailJson parses as an empty object, and a missing Forecast key gives a
            // null forecast. A null forecast leaves the phase list empty and the summary says "(no
            // forecast)".
            _psForecast = _psProject == null ? null : JObject.Parse(_psProject.DetailJson ?? "{}")["Forecast"]?.ToObject<ForecastData>();
            PS_Phase_CMB.ItemsSource = _psForecast?.Phases;
            PS_Phase_CMB.SelectedItem = _psForecast?.CurrentPhase;
            if (_psProject != null) PS_Issued_IC.ItemsSource = Repo.GetIssuedDrawings(_psProject.Id);
            // The log is read by job number, so booked time shows even when no project record
            // matches.
            var log = Repo.GetTimesheetLogForJob(ji.jobNumber);
            var resources = Repo.GetResources();
            // Fills each log line's display name from the resources. An unknown resource id gives
            // an empty name.
            foreach (var l in log) l.ResourceName = resources.FirstOrDefault(r => r.Id == l.ResourceId)?.Name ?? "";
            PS_TimeLog_IC.ItemsSource = log;
            var f = JobCost.Figures(log, resources, _psForecast);
            // Example: 12.5 h at a rate of 100 and a forecast fee of 5,000 give "12.5 h booked,
            // cost 1,250 of forecast 5,000, 3,750 left", each amount carrying the current
            // culture's currency symbol.
            PS_TimeSummary_TB.Text = $"{f.Hours:0.##} h booked, cost {f.Cost:C0}" +
                (_psForecast == null ? " (no forecast)" : $" of forecast {f.ForecastFee:C0}, {f.ForecastFee - f.Cost:C0} left");
        }

        private bool NeedJob(string title)
        {
            // A job must be both loaded and validated. Otherwise this warns under the caller's
            // title and returns false, so the caller only has to return.
            if (_currentJobInfo != null && _currentJobInfo.validated) return true;
            MessageBox.Show("No valid job loaded.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        private async void PI_GetInfoFromOnline_BTN_Click(object sender, RoutedEventArgs e)
        {
            if (!NeedJob("Online lookup")) return;
            var ji = _currentJobInfo;
            try
            {
                // The address box takes either an address or "lat, lon".
                var geo = new QLDGlobeHandler();
                // Typed coordinates skip geocoding and keep the address box text as it is.
                // Otherwise the geocoder's matched address, when it gives one, replaces the job
                // address.
                if (!QLDGlobeHandler.TryParseLatLon(PI_JobAddress_TB.Text, out double lat, out double lon))
                {
                    var a = await geo.GetCoordinatesFromAddressAsync(PI_JobAddress_TB.Text);
                    // A failed geocode stops before any job field is changed.
                    if (!a.Success) { MessageBox.Show(a.Error, "Online lookup"); return; }
                    (lat, lon) = (a.Latitude, a.Longitude);
                    ji.jobAddress = a.MatchedAddress ?? PI_JobAddress_TB.Text;
                }
                // The three point lookups run one after another. Each field is updated only from a
                // lookup that succeeded, so a failure keeps the old value.
                var council = await geo.GetCouncilFromPointAsync(lat, lon);
                var lot = await geo.GetLotPlanFromPointAsync(lat, lon);
                var pc = await geo.GetPostcodeFromPointAsync(lat, lon);
                if (council.Success) ji.jobCouncil = council.Council;
                if (lot.Success) ji.jobLotAddress = lot.LotPlan;
                if (pc.Success) ji.jobPostcode = pc.Postcode;
                // The job info is saved even when some lookups failed, since the address may
                // already have changed.
                RalreNia.SaveProjectJobInfo(ji);
                RefreshProjectSpace();
                // Shows the non-null error texts, one per line. When there are none,
                // DefaultIfEmpty supplies the single success message.
                MessageBox.Show(string.Join("\n", new[] { council.Error, lot.Error, pc.Error }.Where(x => x != null).DefaultIfEmpty("Council, lot/plan and postcode found.")), "Online lookup");
            }
            catch (Exception ex) { MessageBox.Show("Lookup failed:\n" + ex.Message, "Online lookup"); }
        }

        private void SetupFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!NeedJob("Set up job folder")) return;
            var r = TemplateFiller.ProcessFolder(_currentJobInfo);
            // The result's own text is followed by one line per error, naming the file without its
            // folder.
            MessageBox.Show(r + string.Concat(r.Errors.Select(x => $"\n{Path.GetFileName(x.File)}: {x.Message}")), "Set up job folder");
        }

        private void PI_Scope_Click(object sender, RoutedEventArgs e)
        {
            if (!NeedJob("Scope")) return;
            var ji = _currentJobInfo;
            // The picker gets the tree parsed from the user's Form 15 text and the job's current
            // scope and standards. On OK, both job strings are replaced by the picker's two end
            // strings.
            var win = new ScopePickerWindow(ParseForm15Areas(App._UserPreferences.Form15TreeText), ji.F15Scope, ji.F15Standards) { Owner = this };
            if (win.ShowDialog() != true) return;
            ji.F15Scope = win.EndString1; ji.F15Standards = win.EndString2;
            RalreNia.SaveProjectJobInfo(ji);
            RefreshProjectSpace();
        }

        /// <summary>The Form 15 tree text: an unindented line is an area, an indented one a scope, one indented deeper a standard.</summary>
        internal static ObservableCollection<TreeNode> ParseForm15Areas(string text)
        {
            var areas = new ObservableCollection<TreeNode>();
            TreeNode scope = null;
            int scopeIndent = 0;
            // Carriage returns are removed and blank lines skipped. Null text gives an empty
            // collection.
            foreach (var line in (text ?? "").Replace("\r", "").Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                // The indent is the count of leading whitespace characters, with tabs and spaces
                // counted alike.
                int indent = line.Length - line.TrimStart().Length;
                // A new area ends the current scope, so the next indented line starts a scope
                // under this area.
                if (indent == 0) { areas.Add(new TreeNode(NodeKind.Area, line.Trim())); scope = null; }
                else if (areas.Count == 0) continue;
                else if (scope == null || indent <= scopeIndent) { areas[^1].AddChild(scope = new TreeNode(NodeKind.Scope, line.Trim())); scopeIndent = indent; }
                else scope.AddChild(new TreeNode(NodeKind.Standard, line.Trim()));
            }
            return areas;
        }

        private ProjectListInfo CurrentProjectListInfo()
        {
            var ji = _currentJobInfo;
            // Uses the project list entry with this job number when there is one. Otherwise it
            // builds a temporary entry from the job info, which is not added to projectListInfo.
            return projectListInfo.FirstOrDefault(p => p.JobNumber == ji.jobNumber)
                ?? new ProjectListInfo { JobNumber = ji.jobNumber, JobDescription = ji.jobName, JobMainFolderPath = ji.mainFolderPath };
        }

        private void PI_AssignTask_Click(object sender, RoutedEventArgs e)
        {
            if (NeedJob("Task email")) new AssignTaskWindow(CurrentProjectListInfo()) { Owner = this }.ShowDialog();
        }

        // ── Who's who ─────────────────────────────────────────────────────────
        private void Who_AddCategory_Click(object sender, RoutedEventArgs e)
        {
            if (!NeedJob("Who's who")) return;
            var pick = new Who_AddContactPopup { Owner = this };
            // A cancelled popup or an empty pick adds nothing.
            if (pick.ShowDialog() != true || pick.SelectedContacts.Count == 0) return;
            // A blank category name falls back to "Contacts". Each click adds a new category, even
            // when one of that name already exists.
            var cat = new WhoCategory { CategoryName = Who_CategoryName_TB.Text.Trim() == "" ? "Contacts" : Who_CategoryName_TB.Text.Trim() };
            foreach (var c in pick.SelectedContacts) cat.Contacts.Add(c);
            _currentJobInfo.WhoCategories.Add(cat);
            SaveWho($"{cat.Contacts.Count} contact(s) added under {cat.CategoryName}.");
        }

        private void Who_AddKeyContact_Click(object sender, RoutedEventArgs e)
        {
            if (!NeedJob("Who's who")) return;
            var role = Who_CategoryName_TB.Text.Trim() == "" ? "Contact" : Who_CategoryName_TB.Text.Trim();
            var pick = new Who_SelectContactPopup(role, Who_Client_CompanyName_TB.Text) { Owner = this };
            if (pick.ShowDialog() != true || pick.SelectedContact == null) return;
            // Unlike adding a category, this reuses the category whose name equals the role
            // exactly, case included, and creates it only when missing.
            var cat = _currentJobInfo.WhoCategories.FirstOrDefault(c => c.CategoryName == role);
            if (cat == null) _currentJobInfo.WhoCategories.Add(cat = new WhoCategory { CategoryName = role });
            cat.Contacts.Add(pick.SelectedContact);
            SaveWho($"{pick.SelectedContact.DisplayName} added as {role}.");
        }

        private void Who_AssignClient_Click(object sender, RoutedEventArgs e)
        {
            if (!NeedJob("Who's who")) return;
            var pick = new Who_SelectCompanyPopup { Owner = this };
            if (pick.ShowDialog() != true || pick.SelectedCompany == null) return;
            // Sets both the job's client and the text box in one assignment before saving.
            _currentJobInfo.jobClient = Who_Client_CompanyName_TB.Text = pick.SelectedCompany.CompanyName;
            SaveWho("Client set to " + pick.SelectedCompany.CompanyName + ".");
        }

        /// <summary>
        /// Saves the job info, shows the status, then rereads the whole tab so the who's-who panel
        /// shows the saved categories.
        /// </summary>
        private void SaveWho(string status)
        {
            RalreNia.SaveProjectJobInfo(_currentJobInfo);
            Who_Status_TB.Text = status;
            RefreshProjectSpace();
        }

        // ── Design gates and issued drawings of the job's forecast ───────────
        private bool NeedPhase(string title)
        {
            if (!NeedJob(title)) return false;
            // Needs a linked database, the cached project and a ForecastPhase selected in the
            // combo box. The message names the database only when none is linked.
            if (Repo != null && _psProject != null && PS_Phase_CMB.SelectedItem is ForecastPhase) return true;
            MessageBox.Show(Repo == null ? "No company database linked." : "This job has no forecast phase in the company database.", title);
            return false;
        }

        /// <summary>
        /// Adds a phase of the typed description to the forecast of the loaded job's company project.
        /// </summary>
        private void PS_AddPhase_Click(object sender, RoutedEventArgs e)
        {
            if (!NeedJob("Add phase")) return;
            string description = PS_NewPhase_TB.Text.Trim();
            if (Repo == null)
            {
                MessageBox.Show("No company database linked.", "Add phase");
                return;
            }
            if (_psProject == null)
            {
                MessageBox.Show("This job is not in the company database.", "Add phase");
                return;
            }
            if (description == "")
            {
                MessageBox.Show("Type the phase's description.", "Add phase");
                return;
            }
            // A project without a forecast starts one here, so its first phase creates the
            // Forecast key.
            if (_psForecast == null)
            {
                _psForecast = new ForecastData();
            }
            _psForecast.Phases.Add(new ForecastPhase { Description = description });
            // Reparses the stored detail JSON and replaces only its Forecast property, keeping the
            // other keys. The refresh then reads the project again from the database.
            var detail = JObject.Parse(_psProject.DetailJson ?? "{}");
            detail["Forecast"] = JToken.FromObject(_psForecast);
            Repo.UpdateProjectDetailJson(_psProject.Id, detail.ToString(Formatting.None));
            PS_NewPhase_TB.Text = "";
            RefreshProjectSpace();
        }

        private void PS_AddGate_Click(object sender, RoutedEventArgs e)
        {
            if (!NeedPhase("Design gate")) return;
            // The team members with their team, as the Teams tab's assign offers them, so the review is filed
            // under the reviewer's team; someone in no team picks from every team.
            var teams = TeamService.GetTeamsForResource(TeamDbFolder, MyId);
            if (teams.Count == 0)
            {
                teams = TeamService.GetAllTeams(TeamDbFolder);
            }
            // Gives one option per member and team, so someone in two teams appears twice, once
            // per team. The current user is included and can review their own gate.
            var reviewers = teams.SelectMany(t => TeamService.GetTeamMembers(TeamDbFolder, t.TeamId)
                .Select(m => new AssigneeOption { ResourceId = m.ResourceId, ResourceName = m.ToString(), ResourceEmail = m.ResourceEmail ?? "", TeamId = t.TeamId, TeamName = t.TeamName })).ToList();
            var win = new DesignGatePrompt(reviewers) { Owner = this };
            if (win.ShowDialog() != true) return;
            ((ForecastPhase)PS_Phase_CMB.SelectedItem).Gates.Add(win.Gate);
            var detail = JObject.Parse(_psProject.DetailJson ?? "{}");
            detail["Forecast"] = JToken.FromObject(_psForecast);
            Repo.UpdateProjectDetailJson(_psProject.Id, detail.ToString(Formatting.None));
            // The gate is stored before this question, so declining the review still keeps it.
            if (MessageBox.Show("Gate added. Submit it for review now?", "Design gate", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                new AssignTaskWindow(CurrentProjectListInfo(), win.Gate) { Owner = this }.ShowDialog();
            RefreshProjectSpace();
        }

        private void PS_IssueDrawings_Click(object sender, RoutedEventArgs e)
        {
            if (!NeedPhase("Issue drawings")) return;
            var prefs = App._UserPreferences;
            // The prompt gets a fresh issued-drawings list from the database rather than the one
            // shown on the tab.
            var win = new IssueDrawingsPrompt((ForecastPhase)PS_Phase_CMB.SelectedItem, _psProject, _currentJobInfo.mainFolderPath,
                _currentJobInfo.IssuedFolderPath, Repo.GetIssuedDrawings(_psProject.Id), Repo, prefs.MyResourceId, prefs.userName) { Owner = this };
            win.ShowDialog();
            // Refreshes only when the prompt reports that something was issued.
            if (win.Issued) RefreshProjectSpace();
        }
    }

    /// <summary>Figures of the time booked on a job against its forecast.</summary>
    public static class JobCost
    {
        /// <summary>Hours booked, their cost at each resource's hourly rate (0 for a resource not found), and the forecast fee.</summary>
        public static (double Hours, double Cost, double ForecastFee) Figures(IEnumerable<TimesheetLogRecord> log, IEnumerable<ResourceRecord> resources, ForecastData forecast)
        {
            // Resource ids must be unique, because ToDictionary throws on a repeat. A log line
            // whose resource is not found costs 0 through GetValueOrDefault.
            var rate = resources.ToDictionary(r => r.Id, r => r.HourlyRate);
            // Example: lines of 3 h and 2 h for a resource at 80, plus 1 h for an unknown id, give
            // 6 hours and a cost of 400. No forecast gives a fee of 0.
            return (log.Sum(l => l.TotalHours), log.Sum(l => l.TotalHours * rate.GetValueOrDefault(l.ResourceId)), forecast?.TotalFee ?? 0);
        }
    }
}
