/*
 * A dialog for creating or editing a team, holding its name, a block count, an ordered list of
 * master statuses with colours, and its member resources with roles. The constructor loads every
 * resource and, when editing, the team's stored statuses and members into two observable
 * collections bound to the lists. The add and remove buttons change only those collections, and
 * the member picker is rebuilt after each member change so it lists only resources not yet in the
 * team. OK validates the input, then saves through TeamRepository: the team first, then the whole
 * status set, then members by upsert plus removal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using LittleHelper.Data;
using LittleHelper.Scripts;

namespace LittleHelper.Prompts {
    /// <summary>View-model for a master status row.</summary>
    public class MasterStatusViewModel : INotifyPropertyChanged {
        /// <summary>
        /// Rows loaded from storage keep their stored Id; a null or empty Id gets a new one when
        /// ToRecord runs.
        /// </summary>
        public string Id { get; set; }

        private string _label;
        public string Label {
            get { return _label; }
            set { _label = value; OnPropertyChanged(); }
        }

        private string _colorHex;
        public string ColorHex {
            get { return _colorHex; }
            // SwatchColor is derived from ColorHex, so the setter raises change events for both to
            // update the swatch.
            set { _colorHex = value; OnPropertyChanged(); OnPropertyChanged(nameof(SwatchColor)); }
        }

        /// <summary>
        /// Any text that ColorConverter cannot parse falls back to mid grey (180, 180, 180) rather
        /// than throwing during binding.
        /// </summary>
        public System.Windows.Media.Color SwatchColor {
            get {
                try { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorHex); }
                catch { return System.Windows.Media.Color.FromRgb(180, 180, 180); }
            }
        }

        /// <summary>
        /// The sort order comes from the caller, which passes the row's list position. A missing Id
        /// becomes the first 8 of the 32 hex digits of a new Guid, and missing label or colour get
        /// defaults.
        /// </summary>
        public TeamMasterStatusRecord ToRecord(string teamId, int sortOrder) => new TeamMasterStatusRecord {
            Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N").Substring(0, 8) : Id,
            TeamId = teamId,
            Label = Label ?? "",
            ColorHex = ColorHex ?? "#FFD3D3D3",
            SortOrder = sortOrder
        };

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>View-model for a team member row.</summary>
    public class TeamMemberViewModel : INotifyPropertyChanged {
        /// <summary>
        /// Only Role raises change notifications; the id and name are set once when the row is
        /// created.
        /// </summary>
        public string ResourceId { get; set; } = "";
        public string ResourceName { get; set; } = "";

        private string _role;
        public string Role {
            get { return _role; }
            set { _role = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public partial class AddEditTeamWindow : Window {
        /// <summary>
        /// Null when adding a new team, which is what _isNew records.
        /// </summary>
        private readonly TeamRecord _editingTeam;
        private readonly bool _isNew;
        /// <summary>
        /// Read again on every use, so a changed preference takes effect; it is "" when preferences
        /// are missing.
        /// </summary>
        private static string DbFolder => App._UserPreferences?.CompanyDbFolderPath ?? "";

        private readonly ObservableCollection<MasterStatusViewModel> _statuses = new();
        private readonly ObservableCollection<TeamMemberViewModel> _members = new();
        /// <summary>
        /// The full resource list; the picker shows a filtered copy of it.
        /// </summary>
        private List<ResourceRecord> _allResources = new();
        /// <summary>
        /// Set when loading the existing team throws, and it blocks saving from then on.
        /// </summary>
        private bool _loadFailed;

        public AddEditTeamWindow(TeamRecord team) {
            InitializeComponent();

            _editingTeam = team;
            _isNew = team == null;

            lstMasterStatuses.ItemsSource = _statuses;
            lstMembers.ItemsSource = _members;

            // Resources and the existing team are loaded before RefreshAddResourcePicker, so
            // current members are already excluded from the first picker list.
            LoadResources();

            if (_isNew) {
                Title = "Add Team";
                cmbBlockCount.SelectedIndex = 2; // default 4
            } else {
                Title = "Edit Team";
                txtTeamName.Text = team.TeamName;
                SelectBlockCount(team.BlockCount);
                // The block count cannot change after creation, and the save reuses
                // _editingTeam.BlockCount whatever the combo shows.
                cmbBlockCount.IsEnabled = false;
                if (txtBlockCountHint != null) txtBlockCountHint.Text = "Block count is fixed after creation.";
                LoadExistingTeam(team.TeamId);
            }

            RefreshAddResourcePicker();
        }

        /// <summary>
        /// On failure the list is left empty, so the picker is empty but the window still opens.
        /// </summary>
        private void LoadResources() {
            try {
                var repo = new TeamRepository(DbFolder);
                _allResources = repo.GetResources();
            } catch (Exception ex) {
                _allResources = new List<ResourceRecord>();
                txtStatus.Text = "Could not load resources: " + ex.Message;
            }
        }

        /// <summary>
        /// A failure partway through can leave some statuses loaded. Saving that partial set would
        /// replace the stored statuses and remove members, which is why _loadFailed blocks saving.
        /// </summary>
        private void LoadExistingTeam(string teamId) {
            try {
                var repo = new TeamRepository(DbFolder);
                foreach (var s in repo.GetMasterStatuses(teamId)) {
                    _statuses.Add(new MasterStatusViewModel {
                        Id = s.Id,
                        Label = s.Label,
                        ColorHex = s.ColorHex
                    });
                }
                foreach (var m in repo.GetTeamMembers(teamId)) {
                    _members.Add(new TeamMemberViewModel {
                        ResourceId = m.ResourceId,
                        ResourceName = string.IsNullOrWhiteSpace(m.ResourceName) ? m.ResourceId : m.ResourceName,
                        Role = m.Role
                    });
                }
            } catch (Exception ex) {
                _loadFailed = true;
                txtStatus.Text = "Could not load team: " + ex.Message;
            }
        }

        private void SelectBlockCount(int value) {
            foreach (ComboBoxItem item in cmbBlockCount.Items) {
                // Matches the item's Tag, which must be a string holding an integer.
                if (item.Tag is string tag && int.TryParse(tag, out int n) && n == value) {
                    cmbBlockCount.SelectedItem = item;
                    return;
                }
            }
            cmbBlockCount.SelectedIndex = 2; // default to 4
        }

        private int GetSelectedBlockCount() {
            if (cmbBlockCount.SelectedItem is ComboBoxItem item && item.Tag is string tag && int.TryParse(tag, out int n)) {
                return n;
            }
            // Used when nothing is selected or the tag does not parse.
            return 4;
        }

        /// <summary>Repopulate the resource picker with resources not already in the team.</summary>
        private void RefreshAddResourcePicker() {
            // Members are excluded by ResourceId using the default case-sensitive string
            // comparison.
            var already = new HashSet<string>(_members.Select(m => m.ResourceId));
            cmbAddResource.ItemsSource = _allResources
                .Where(r => !already.Contains(r.Id))
                .OrderBy(r => r.Name)
                .Select(r => new ResourcePickItem { Id = r.Id, Name = r.Name })
                .ToList();
            if (cmbAddResource.Items.Count > 0) cmbAddResource.SelectedIndex = 0;
        }

        private void btnAddMember_Click(object sender, RoutedEventArgs e) {
            // This is reached when the picker is empty because every resource is already a member.
            if (cmbAddResource.SelectedItem is not ResourcePickItem pick) {
                txtStatus.Text = "Select a resource to add.";
                return;
            }
            _members.Add(new TeamMemberViewModel {
                ResourceId = pick.Id,
                ResourceName = pick.Name,
                Role = txtAddRole.Text?.Trim() ?? ""
            });
            txtAddRole.Clear();
            txtStatus.Text = "";
            // Rebuilding removes the added resource from the picker, which stops it from being
            // added twice.
            RefreshAddResourcePicker();
        }

        private void btnRemoveMember_Click(object sender, RoutedEventArgs e) {
            // Each row's remove button carries its row's view-model in Tag.
            if (sender is Button b && b.Tag is TeamMemberViewModel vm) {
                if (_members.Contains(vm)) {
                    _members.Remove(vm);
                    RefreshAddResourcePicker();
                }
            }
        }

        private void btnAddMasterStatus_Click(object sender, RoutedEventArgs e) {
            _statuses.Add(new MasterStatusViewModel {
                Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                Label = "New Status",
                ColorHex = "#FFD3D3D3"
            });
        }

        private void btnRemoveMasterStatus_Click(object sender, RoutedEventArgs e) {
            if (sender is Button b && b.Tag is MasterStatusViewModel vm) {
                if (_statuses.Contains(vm)) _statuses.Remove(vm);
            }
        }

        /// <summary>
        /// The button's Tag holds the status row whose colour is being edited.
        /// </summary>
        private void btnPickMasterColour_Click(object sender, RoutedEventArgs e) {
            if (sender is not Button b || b.Tag is not MasterStatusViewModel vm) return;

            using var dialog = new System.Windows.Forms.ColorDialog();
            dialog.FullOpen = true;
            try {
                var media = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(vm.ColorHex);
                dialog.Color = System.Drawing.Color.FromArgb(media.A, media.R, media.G, media.B);
            } catch {
                // A stored colour that cannot be parsed opens the dialog at light grey.
                dialog.Color = System.Drawing.Color.LightGray;
            }

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                var c = dialog.Color;
                // Stored as #AARRGGBB; for example, A=255, R=255, G=0, B=0 becomes "#FFFF0000".
                vm.ColorHex = $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
            }
        }

        /// <summary>
        /// Checks run in order: team name, then load failure, then database folder, and nothing is
        /// written until all three pass; a missing name also switches to the first tab.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e) {
            string teamName = txtTeamName.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(teamName)) {
                txtStatus.Text = "Please enter a team name.";
                MainTabControl.SelectedIndex = 0;
                return;
            }

            if (_loadFailed) {
                txtStatus.Text = "The team could not be loaded, so it cannot be saved.";
                return;
            }

            string dbFolder = DbFolder;
            if (string.IsNullOrWhiteSpace(dbFolder)) {
                txtStatus.Text = "Company database folder is not set.";
                return;
            }

            try {
                var repo = new TeamRepository(dbFolder);

                TeamRecord team;
                if (_isNew) {
                    team = new TeamRecord {
                        TeamName = teamName,
                        BlockCount = GetSelectedBlockCount()
                    };
                } else {
                    team = new TeamRecord {
                        TeamId = _editingTeam.TeamId,
                        TeamName = teamName,
                        BlockCount = _editingTeam.BlockCount
                    };
                }

                // The statuses and members below are written with team.TeamId as it stands after
                // this call, so the team row is saved first.
                repo.UpsertTeam(team);

                // Master statuses — replace the whole set so removals are respected.
                var statusRecords = new List<TeamMasterStatusRecord>();
                // The list position becomes SortOrder, so the order shown in the list is the order
                // saved.
                for (int i = 0; i < _statuses.Count; i++) {
                    statusRecords.Add(_statuses[i].ToRecord(team.TeamId, i));
                }
                repo.ReplaceMasterStatuses(team.TeamId, statusRecords);

                // Members — reconcile removed members, then upsert current set.
                var existingMembers = repo.GetTeamMembers(team.TeamId).ToDictionary(m => m.ResourceId, m => m);
                var desired = new HashSet<string>(_members.Select(m => m.ResourceId));
                foreach (var vm in _members) {
                    repo.UpsertMember(new TeamMemberRecord {
                        TeamId = team.TeamId,
                        ResourceId = vm.ResourceId,
                        Role = vm.Role ?? ""
                    });
                }
                // ToList takes a snapshot of the ids to remove before any RemoveMember call runs.
                foreach (var removedId in existingMembers.Keys.Where(id => !desired.Contains(id)).ToList()) {
                    repo.RemoveMember(team.TeamId, removedId);
                }

                DialogResult = true;
                Close();
            } catch (Exception ex) {
                // The window stays open with the message, so the user can retry or cancel.
                txtStatus.Text = "Could not save team: " + ex.Message;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// ToString returns Name, which is what the resource picker shows for each item.
    /// </summary>
    public class ResourcePickItem {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public override string ToString() => Name;
    }
}
