/*
 * Drives the Company tab of the time-sheet window against a shared company database reached
 * through Repo. Opening the tab runs a gate that asks for a folder when none is linked, asks who
 * the user is when MyResourceId matches no resource, and otherwise shows the projects register. A
 * project opens in a side editor whose Save writes the company, the contact and the project rows
 * together. Bookable resources are ticked as checkboxes and their bookings listed for one week. A
 * database editor maintains tags, resources, bookable resources and the linked folder, reloading
 * the cached _allTags and _allResources after writes so the other views see the changes.
 */
using LittleHelper.Data;
using LittleHelper.Scripts;
using LittleHelper.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// The Company tab: linking the company database and picking who you are, the projects register with
    /// its tags, the company/contact details of a project, resources, bookable resources and their bookings.
    /// </summary>
    public partial class TimeSheetPrompt
    {
        /// <summary>
        /// Status passed to GetProjects; it starts as "All" and is replaced by the Tag string of
        /// whichever status button was clicked last.
        /// </summary>
        private string _companyStatusFilter = "All";
        /// <summary>
        /// Resource loaded into the editor form by Edit; while it is null, the form's save creates
        /// a new resource instead of updating one.
        /// </summary>
        private ResourceRecord _dbEditorEditingResource;

        /// <summary>
        /// Looked up in the cached _allResources rather than the database, so it stays null until
        /// LoadCompanyData has run or when the stored id matches no resource.
        /// </summary>
        private ResourceRecord MyResource => _allResources.FirstOrDefault(r => r.Id == App._UserPreferences.MyResourceId);
        /// <summary>
        /// Name written as creator, modifier, archiver and booker; without a chosen resource, for
        /// instance after Skip, the Windows user name stands in.
        /// </summary>
        private string MyResourceName => MyResource?.Name ?? Environment.UserName;

        /// <summary>
        /// WPF can raise Loaded each time the tab's content is shown again, so the flag keeps the
        /// gate from being rebuilt on every visit while a database is open.
        /// </summary>
        private void CompanyTab_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs again after Leave Company (which drops _repo), so reopening the tab shows the setup again.
            if (_companyTabInitialised && _repo != null) return;
            _companyTabInitialised = true;
            // Sets the flag before the gate runs, so a second Loaded during setup does not rebuild
            // it.
            ShowCompanyGate();
        }

        private void ShowCompanyGate()
        {
            // Three outcomes follow: with no database only the folder prompt shows, with a
            // database but no known user the who-are-you list shows, and with a known user the
            // main grid shows with projects loaded.
            bool linked = Repo != null;
            // Tags and resources must be loaded before MyResource is read, since MyResource
            // searches the cached list.
            if (linked) LoadCompanyData();
            bool known = linked && MyResource != null;
            CompanyDbPath_TB.Text = App._UserPreferences.CompanyDbFolderPath;
            CompanyGate_WhoPanel.Visibility = linked && !known ? Visibility.Visible : Visibility.Collapsed;
            Company_Gate_Grid.Visibility = known ? Visibility.Collapsed : Visibility.Visible;
            Company_Main_Grid.Visibility = known ? Visibility.Visible : Visibility.Collapsed;
            if (linked && !known) WhoResource_LV.ItemsSource = _allResources;
            if (known) RefreshCompanyProjects();
        }

        /// <summary>
        /// Seeding runs before the tag read, so a brand-new database returns its default tags on
        /// the first call.
        /// </summary>
        private void LoadCompanyData()
        {
            Repo.SeedDefaultTagsIfEmpty();
            _allTags = Repo.GetTags();
            _allResources = Repo.GetResources();
        }

        /// <summary>Links a company database folder: stores it in the preferences and opens it fresh.</summary>
        private void LinkCompanyFolder(string folder)
        {
            // The folder is saved to the preferences before _repo is cleared, so the next Repo
            // read sees the new path.
            App._UserPreferences.CompanyDbFolderPath = folder;
            App._SaveAndLoadHandler.SaveUserPreferences();
            _repo = null;
            // TeamRepository builds its tables once per run only, so a folder linked later gets them here.
            if (Repo != null) new TeamRepository(folder).EnsureSchema();
        }

        /// <summary>
        /// Clicking the path box opens the folder browser instead of letting the user type a path.
        /// </summary>
        private void CompanyDbPath_TB_PreviewMouseDown(object sender, MouseButtonEventArgs e) => CompanyDbBrowse_Click(sender, e);

        private void CompanyDbBrowse_Click(object sender, RoutedEventArgs e)
        {
            string folder = RalreNia.BrowseForFolder("Company database folder", CompanyDbPath_TB.Text, this);
            // A null result leaves the box unchanged.
            if (folder != null) CompanyDbPath_TB.Text = folder;
        }

        private void CompanyDbConnect_Click(object sender, RoutedEventArgs e)
        {
            string folder = CompanyDbPath_TB.Text.Trim();
            // The path is trimmed and must exist; nothing is linked and the gate does not change
            // when it does not.
            if (!System.IO.Directory.Exists(folder)) { CompanyGate_Status_TB.Text = "Folder not found."; return; }
            try
            {
                LinkCompanyFolder(folder);
                CompanyGate_Status_TB.Text = "Connected.";
                ShowCompanyGate();
            }
            catch (Exception ex)
            {
                // Any exception while linking or loading leaves the gate on screen with the
                // message shown.
                CompanyGate_Status_TB.Text = "Could not open the database: " + ex.Message;
            }
        }

        private void WhoSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The list switches from the full _allResources to the search results and stays
            // filtered until the gate is rebuilt.
            if (Repo != null) WhoResource_LV.ItemsSource = Repo.SearchResources(WhoSearch_TB.Text);
        }

        private void WhoResource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking an existing resource and typing a new name exclude each other: picking
            // clears the name box, and typing clears the pick. Neither handler reacts to the
            // change the other makes, because an empty name or a null selection triggers no
            // clearing, so the two handlers do not loop.
            if (WhoResource_LV.SelectedItem != null) WhoName_TB.Text = "";
            // Confirm is enabled only when there is a pick or a non-blank name, so the create
            // branch never receives an empty name.
            WhoConfirm_BTN.IsEnabled = WhoResource_LV.SelectedItem != null || WhoName_TB.Text.Trim() != "";
        }

        private void WhoCreate_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (WhoName_TB.Text.Trim() != "") WhoResource_LV.SelectedItem = null;
            WhoConfirm_BTN.IsEnabled = WhoResource_LV.SelectedItem != null || WhoName_TB.Text.Trim() != "";
        }

        private void WhoConfirm_Click(object sender, RoutedEventArgs e)
        {
            var me = WhoResource_LV.SelectedItem as ResourceRecord;
            if (me == null)
            {
                // An unreadable rate leaves rate at 0, so the new resource is created with an
                // hourly rate of 0.
                double.TryParse(WhoRate_TB.Text, out double rate);
                me = new ResourceRecord { Name = WhoName_TB.Text.Trim(), Role = WhoRole_TB.Text.Trim(), HourlyRate = rate };
                Repo.UpsertResource(me);
            }
            // Only the id is stored; the next gate run matches it against the reloaded resources
            // to decide whether the user is known.
            App._UserPreferences.MyResourceId = me.Id;
            App._SaveAndLoadHandler.SaveUserPreferences();
            ShowCompanyGate();
        }

        /// <summary>
        /// Opens the main grid without storing an identity, so MyResourceName falls back to the
        /// Windows user name for every record written afterwards.
        /// </summary>
        private void WhoSkip_Click(object sender, RoutedEventArgs e)
        {
            Company_Gate_Grid.Visibility = Visibility.Collapsed;
            Company_Main_Grid.Visibility = Visibility.Visible;
            RefreshCompanyProjects();
        }

        private void CompanyTopTab_Click(object sender, RoutedEventArgs e)
        {
            bool resources = CompanyTab_Resources_RB.IsChecked == true;
            CompanyContent_Projects.Visibility = resources ? Visibility.Collapsed : Visibility.Visible;
            CompanyContent_Resources.Visibility = resources ? Visibility.Visible : Visibility.Collapsed;
            if (!resources) return;
            // The checkboxes are rebuilt from the database each time the Resources tab is chosen,
            // so earlier ticks are lost. The refresh below then shows only the week header and the
            // prompt to tick resources.
            ResourcePicker_Panel.Children.Clear();
            foreach (var r in Repo.GetBookableResources())
                ResourcePicker_Panel.Children.Add(new CheckBox { Content = $"{r.Name} ({r.ResourceType})", Tag = r, Margin = new Thickness(0, 0, 10, 0) });
            ViewAvailability_Click(sender, e);
        }

        // ── Projects register ────────────────────────────────────────────────

        private void RefreshCompanyProjects()
        {
            // Guards calls from the search box, which can fire before any database is linked.
            if (Repo == null) return;
            // Archived projects are included only while _showArchived is set, which the archive
            // toggle flips.
            var list = Repo.GetProjects(_companyStatusFilter, _showArchived, Company_Search_TB.Text);
            Repo.HydrateTags(list, _allTags);
            Company_ListView.ItemsSource = list;
            // For example, three projects listed with archived shown gives "3 project(s) incl.
            // archived".
            Company_Count_TB.Text = $"{list.Count} project(s)" + (_showArchived ? " incl. archived" : "");
        }

        private void CompanyStatus_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the status string, such as "Active", that becomes the filter.
            _companyStatusFilter = (string)((Button)sender).Tag;
            RefreshCompanyProjects();
        }

        private void CompanyShowArchived_Click(object sender, RoutedEventArgs e)
        {
            _showArchived = !_showArchived;
            RefreshCompanyProjects();
        }

        private void CompanySearch_TextChanged(object sender, TextChangedEventArgs e) => RefreshCompanyProjects();

        private void CompanyNewProposal_Click(object sender, RoutedEventArgs e) => OpenProjectSpace(null);

        private void CompanyListItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Company_ListView.SelectedItem is ProjectRecord p) OpenProjectSpace(p);
        }

        private void Company_ListView_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Company_ListView.SelectedItem is not ProjectRecord p) return;
            var menu = new ContextMenu();
            // Each menu action captures the selected project p at the moment the menu opens, not
            // at the moment of the click.
            void Add(string header, Action act)
            {
                var mi = new MenuItem { Header = header };
                mi.Click += (s, a) => act();
                menu.Items.Add(mi);
            }
            Add("Edit…", () => OpenProjectSpace(p));
            Add(p.IsArchived ? "Unarchive" : "Archive", () => ToggleArchive(p));
            Add("Assign to a team member…", () => AssignProjectToMember(p));
            Add("Delete…", () => DeleteCompanyProject(p));
            menu.IsOpen = true;
        }

        private void ToggleArchive(ProjectRecord p)
        {
            // Archiving passes the current status along with the actor's name, while unarchiving
            // passes only the name.
            if (p.IsArchived) Repo.UnarchiveProject(p.Id, MyResourceName);
            else Repo.ArchiveProject(p.Id, p.Status, MyResourceName);
            // The project editor is hidden because it may be showing the project whose state just
            // changed.
            Company_ProjectSpace_Grid.Visibility = Visibility.Collapsed;
            RefreshCompanyProjects();
        }

        private void DeleteCompanyProject(ProjectRecord p)
        {
            // Anything but Yes cancels and leaves the project and its editor as they are.
            if (MessageBox.Show($"Delete {p.JobNumber} {p.JobName} and its time log from the company database?", "Delete project",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            Repo.DeleteProject(p.Id);
            Company_ProjectSpace_Grid.Visibility = Visibility.Collapsed;
            RefreshCompanyProjects();
        }

        private void OpenProjectSpace(ProjectRecord p)
        {
            // A null project means a new proposal: a blank record is stamped with the current user
            // as creator, and Save inserts it instead of updating.
            _isNewProposal = p == null;
            _editingProject = p ?? new ProjectRecord { CreatedBy = MyResourceName };
            p = _editingProject;
            ProjectSpace_Title_TB.Text = _isNewProposal ? "New proposal" : $"{p.JobNumber} {p.JobName}";
            Proposal_JobNumber_TB.Text = p.JobNumber;
            Proposal_JobName_TB.Text = p.JobName;
            Proposal_JobAddress_TB.Text = p.JobAddress;
            var company = string.IsNullOrEmpty(p.CompanyId) ? null : Repo.GetCompany(p.CompanyId);
            // When the project has no company id, or the lookup finds nothing, the box shows the
            // free-text client name instead.
            Proposal_CompanyName_TB.Text = company?.Name ?? p.Client;
            ShowCompany(company);
            Proposal_ContactName_TB.Text = p.ContactName;
            // The contact Tag is cleared so that a contact picked for a previously opened project
            // is not treated as picked for this one.
            Proposal_ContactName_TB.Tag = null;
            Proposal_ContactEmail_TB.Text = p.ContactEmail;
            Proposal_ContactPhone_TB.Text = p.ContactPhone;
            var chosen = Repo.ResolveTagIds(p.TagIds, _allTags);
            // Each of the three panels is rebuilt as a label followed by one checkbox per tag in
            // that category, ticked when the tag is among the project's resolved tag ids.
            foreach (var (panel, category) in new[] { (Proposal_Dept_Panel, "Department"), (Proposal_Type_Panel, "Type"), (Proposal_Team_Panel, "Team") })
            {
                panel.Children.Clear();
                panel.Children.Add(new TextBlock { Text = category + ": ", Width = 90 });
                foreach (var tag in _allTags.Where(t => t.Category == category))
                    panel.Children.Add(new CheckBox { Content = tag.Name, Tag = tag, IsChecked = chosen.Contains(tag), Margin = new Thickness(0, 0, 10, 0) });
            }
            Proposal_SpecialTags_TB.Text = p.SpecialTags;
            Proposal_Status_CB.ItemsSource = new[] { "Proposal", "Active", "On Hold" };
            // A status outside the three listed selects nothing; Save then keeps the project's
            // existing status.
            Proposal_Status_CB.SelectedItem = p.Status;
            // An empty or unparseable stored date leaves the picker blank.
            Proposal_QuoteDate_DP.SelectedDate = DateTime.TryParse(p.QuoteDate, out var q) ? q : null;
            Proposal_TargetStartDate_DP.SelectedDate = DateTime.TryParse(p.TargetStartDate, out var s) ? s : null;
            ProjectSpace_Archive_BTN.Content = p.IsArchived ? "Unarchive" : "Archive";
            // Archive and Delete stay disabled for a new proposal, because no stored row exists
            // yet.
            ProjectSpace_Archive_BTN.IsEnabled = ProjectSpace_Delete_BTN.IsEnabled = !_isNewProposal;
            ProjectSpace_Resourcing_TB.Text = _isNewProposal ? "" : JobResourcingSummary(p.JobNumber);
            Company_ProjectSpace_Grid.Visibility = Visibility.Visible;
        }

        private void ShowCompany(CompanyRecord c)
        {
            // The Tag holds the picked company record; Save compares that record's name with the
            // box text to decide between editing it and creating a new company.
            Proposal_CompanyName_TB.Tag = c;
            Proposal_CompanyAbn_TB.Text = c?.Abn ?? "";
            Proposal_CompanyPhone_TB.Text = c?.Phone ?? "";
            Proposal_CompanyEmail_TB.Text = c?.Email ?? "";
            Proposal_CompanyResults_Panel.Visibility = Visibility.Collapsed;
        }

        private void Proposal_CompanySearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only typing searches; the text set when a project opens does not.
            if (!Proposal_CompanyName_TB.IsKeyboardFocused) return;
            Proposal_CompanyResults_Stack.Children.Clear();
            foreach (var c in Repo.SearchCompanies(Proposal_CompanyName_TB.Text))
            {
                var b = new Button { Content = c.Name, HorizontalContentAlignment = HorizontalAlignment.Left };
                b.Click += (s, a) => { Proposal_CompanyName_TB.Text = c.Name; ShowCompany(c); };
                Proposal_CompanyResults_Stack.Children.Add(b);
            }
            // The results panel is shown only when the search matched at least one company.
            Proposal_CompanyResults_Panel.Visibility = Proposal_CompanyResults_Stack.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Proposal_ContactName_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Proposal_ContactPicker_Stack.Children.Clear();
            // Contacts are offered only when a company record sits in the Tag; a company name
            // typed but never picked lists nothing.
            if (Proposal_CompanyName_TB.Tag is CompanyRecord company)
                foreach (var c in Repo.GetContactsForCompany(company.Id))
                {
                    var b = new Button { Content = c.DisplayLabel, HorizontalContentAlignment = HorizontalAlignment.Left };
                    b.Click += (s, a) =>
                    {
                        Proposal_ContactName_TB.Text = c.Name;
                        // The Tag marks the contact as picked, so Save updates this contact record
                        // instead of looking one up by name.
                        Proposal_ContactName_TB.Tag = c;
                        Proposal_ContactEmail_TB.Text = c.Email;
                        Proposal_ContactPhone_TB.Text = c.Phone;
                        Proposal_ContactPicker_Panel.Visibility = Visibility.Collapsed;
                    };
                    Proposal_ContactPicker_Stack.Children.Add(b);
                }
            Proposal_ContactPicker_Panel.Visibility = Proposal_ContactPicker_Stack.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ProjectSpace_Save_Click(object sender, RoutedEventArgs e)
        {
            var p = _editingProject;
            // After Close clears the project being edited, Save does nothing.
            if (p == null) return;
            if (Proposal_JobNumber_TB.Text.Trim() == "") { MessageBox.Show("Enter a job number.", "Project"); return; }
            string clientName = Proposal_CompanyName_TB.Text.Trim();
            // A picked company is edited; a name typed afresh makes a new company.
            var company = Proposal_CompanyName_TB.Tag as CompanyRecord;
            // Renaming a picked company in the box creates a new company and leaves the old one
            // unchanged; a blank name means no company.
            if (company == null || company.Name != clientName) company = clientName == "" ? null : new CompanyRecord { Name = clientName };
            // Contacts are saved only under a company; with no company the contact fields are kept
            // on the project alone.
            if (company != null)
            {
                company.Abn = Proposal_CompanyAbn_TB.Text.Trim();
                company.Phone = Proposal_CompanyPhone_TB.Text.Trim();
                company.Email = Proposal_CompanyEmail_TB.Text.Trim();
                Repo.UpsertCompany(company);
                string contactName = Proposal_ContactName_TB.Text.Trim();
                var contact = Proposal_ContactName_TB.Tag as ContactRecord;
                // A contact not picked is the company's contact of that name when it has one, so saving an opened
                // project adds no second contact of the same name.
                if (contact == null || contact.Name != contactName) contact = contactName == "" ? null
                    : Repo.GetContactsForCompany(company.Id).FirstOrDefault(c => c.Name == contactName) ?? new ContactRecord { Name = contactName };
                if (contact != null)
                {
                    // The contact is attached to the company saved just above, whether that
                    // company was new or picked.
                    contact.CompanyId = company.Id;
                    contact.Email = Proposal_ContactEmail_TB.Text.Trim();
                    contact.Phone = Proposal_ContactPhone_TB.Text.Trim();
                    Repo.UpsertContact(contact);
                }
            }
            p.JobNumber = Proposal_JobNumber_TB.Text.Trim();
            p.JobName = Proposal_JobName_TB.Text.Trim();
            p.JobAddress = Proposal_JobAddress_TB.Text.Trim();
            p.CompanyId = company?.Id ?? "";
            p.Client = clientName;
            p.ContactName = Proposal_ContactName_TB.Text.Trim();
            p.ContactEmail = Proposal_ContactEmail_TB.Text.Trim();
            p.ContactPhone = Proposal_ContactPhone_TB.Text.Trim();
            // Only CheckBox children are read, which skips each panel's label. The ids of ticked
            // tags are joined with commas, so two ticked tags give "id1,id2", and none gives an
            // empty string.
            p.TagIds = string.Join(",", new[] { Proposal_Dept_Panel, Proposal_Type_Panel, Proposal_Team_Panel }
                .SelectMany(w => w.Children.OfType<CheckBox>()).Where(c => c.IsChecked == true).Select(c => ((CompanyTag)c.Tag).Id));
            p.SpecialTags = Proposal_SpecialTags_TB.Text.Trim();
            // When no status is selected, the project keeps the status it already had.
            p.Status = Proposal_Status_CB.SelectedItem as string ?? p.Status;
            p.QuoteDate = Proposal_QuoteDate_DP.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            p.TargetStartDate = Proposal_TargetStartDate_DP.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            p.LastModifiedBy = MyResourceName;
            // Dates are stored as yyyy-MM-dd text, while the modified time is stored as UTC in
            // round-trip "o" format.
            p.LastModified = DateTime.UtcNow.ToString("o");
            if (_isNewProposal) Repo.InsertProject(p); else Repo.UpdateProject(p);
            // The flag is cleared once the row exists, so a later Save of the same record updates
            // it rather than inserting it again.
            _isNewProposal = false;
            Company_ProjectSpace_Grid.Visibility = Visibility.Collapsed;
            RefreshCompanyProjects();
        }

        private void ProjectSpace_Close_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the project makes Save a no-op until another project is opened.
            _editingProject = null;
            Company_ProjectSpace_Grid.Visibility = Visibility.Collapsed;
        }

        private void ProjectSpace_Archive_Click(object sender, RoutedEventArgs e) => ToggleArchive(_editingProject);

        private void ProjectSpace_Delete_Click(object sender, RoutedEventArgs e) => DeleteCompanyProject(_editingProject);

        // ── Bookable resources and bookings ──────────────────────────────────

        private void ViewAvailability_Click(object sender, RoutedEventArgs e)
        {
            // The week starts at the date GetMondayOfWeek returns for the picked day, or for today
            // when none is picked. Bookings are queried over seven days from that local start,
            // converted to UTC.
            _resourceGridWeekStart = TeamService.GetMondayOfWeek(ResourceWeek_DP.SelectedDate ?? DateTime.Today);
            var picked = ResourcePicker_Panel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (BookableResourceRecord)c.Tag).ToList();
            ResourceAvailability_Host.Children.Clear();
            ResourceAvailability_Host.Children.Add(new TextBlock { Text = $"Week of {_resourceGridWeekStart:ddd d MMM yyyy}", FontWeight = FontWeights.SemiBold });
            if (picked.Count == 0) { ResourceAvailability_Host.Children.Add(new TextBlock { Text = "Tick one or more resources." }); return; }
            // Maps each picked id to its name for the row labels; the query asks only for those
            // ids, so every returned booking has a name.
            var names = picked.ToDictionary(r => r.Id, r => r.Name);
            // The stored UTC "o" strings are parsed back to local time for display. Each row's
            // Delete removes the booking and then redraws the week.
            foreach (var b in Repo.GetBookingsForResources(names.Keys, _resourceGridWeekStart.ToUniversalTime(), _resourceGridWeekStart.AddDays(7).ToUniversalTime()))
                ResourceAvailability_Host.Children.Add(EditorRow(
                    $"{DateTime.Parse(b.StartUtc):ddd d MMM HH:mm}–{DateTime.Parse(b.EndUtc):HH:mm}  {names[b.BookableResourceId]}: {b.Title} ({b.BookedByName})",
                    ("Delete", () => { Repo.DeleteBooking(b.Id); ViewAvailability_Click(null, null); })));
        }

        private void BookResource_Click(object sender, RoutedEventArgs e)
        {
            // Only the first ticked resource in panel order is booked, even when several are
            // ticked.
            var res = ResourcePicker_Panel.Children.OfType<CheckBox>().FirstOrDefault(c => c.IsChecked == true)?.Tag as BookableResourceRecord;
            // The times must parse as TimeSpan and the end must come after the start, so "09:00"
            // to "10:30" is accepted while "10:00" to "10:00" is rejected.
            if (res == null || Booking_Date_DP.SelectedDate == null
                || !TimeSpan.TryParse(Booking_Start_TB.Text, out var from) || !TimeSpan.TryParse(Booking_End_TB.Text, out var to) || to <= from)
            {
                MessageBox.Show("Tick a resource, pick a day and give a start and end time (HH:mm).", "Book resource");
                return;
            }
            // The picked date has an unspecified kind, so ToUniversalTime treats date plus time as
            // local. A booking made at 09:00 local is therefore stored as the matching UTC
            // instant.
            var day = Booking_Date_DP.SelectedDate.Value.Date;
            Repo.InsertBooking(new ResourceBookingRecord
            {
                BookableResourceId = res.Id,
                Title = Booking_Title_TB.Text.Trim(),
                StartUtc = day.Add(from).ToUniversalTime().ToString("o"),
                EndUtc = day.Add(to).ToUniversalTime().ToString("o"),
                BookedByResourceId = App._UserPreferences.MyResourceId,
                BookedByName = MyResourceName,
                CreatedAt = DateTime.UtcNow.ToString("o")
            });
            // Moving the week picker to the booked day makes the refresh show the week that holds
            // the new booking.
            ResourceWeek_DP.SelectedDate = day;
            ViewAvailability_Click(sender, e);
        }

        // ── Database editor ──────────────────────────────────────────────────

        private void CompanyEditDatabase_Click(object sender, RoutedEventArgs e)
        {
            Company_DbEditor_Grid.Visibility = Visibility.Visible;
            // Shows whichever section the editor's radio buttons currently select.
            DbEditorCategory_Click(sender, e);
        }

        private void DbEditor_Close_Click(object sender, RoutedEventArgs e)
        {
            Company_DbEditor_Grid.Visibility = Visibility.Collapsed;
            // Projects are reloaded on close because tags or resources may have changed while the
            // editor was open.
            RefreshCompanyProjects();
        }

        /// <summary>
        /// The Tag of the first checked tag radio gives the category; the value is null while the
        /// resources, bookable-resources or settings radio is checked.
        /// </summary>
        private string DbEditorTagCategory =>
            new[] { DbEditor_Dept_RB, DbEditor_Type_RB, DbEditor_Team_RB }.FirstOrDefault(r => r.IsChecked == true)?.Tag as string;

        private void DbEditorCategory_Click(object sender, RoutedEventArgs e)
        {
            _dbEditorShowingResources = DbEditor_Resources_RB.IsChecked == true;
            DbEditor_TagPanel.Visibility = DbEditorTagCategory != null ? Visibility.Visible : Visibility.Collapsed;
            DbEditor_ResourcePanel.Visibility = _dbEditorShowingResources ? Visibility.Visible : Visibility.Collapsed;
            DbEditor_CompanyResPanel.Visibility = DbEditor_CompanyRes_RB.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            DbEditor_SettingsPanel.Visibility = DbEditor_Settings_RB.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            DbEditor_Status_TB.Text = "";
            if (DbEditorTagCategory != null) ShowDbEditorTags();
            // The search handlers are called with null arguments only to redraw their lists.
            if (_dbEditorShowingResources) DbEditor_ResourceSearch_TextChanged(sender, null);
            if (DbEditor_CompanyRes_RB.IsChecked == true) DbEditor_CompanyResSearch_TextChanged(sender, null);
            if (DbEditor_Settings_RB.IsChecked == true) ShowDbSettings();
        }

        /// <summary>One row of an editor list: the label, then its action buttons.</summary>
        private static DockPanel EditorRow(string text, params (string Label, Action Act)[] actions)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
            // Each button is docked right, so the first one added sits rightmost. Reversing the
            // actions keeps them in the given order from left to right, so ("Edit", "Delete")
            // shows Edit before Delete.
            foreach (var (label, act) in actions.Reverse())
            {
                var b = new Button { Content = label, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(4, 0, 0, 0) };
                b.Click += (s, a) => act();
                DockPanel.SetDock(b, Dock.Right);
                row.Children.Add(b);
            }
            // Added last, the label fills the space left of the buttons.
            row.Children.Add(new TextBlock { Text = text });
            return row;
        }

        private void ShowDbEditorTags()
        {
            // Tags are reloaded from the database so the cached _allTags, which the project editor
            // also reads, stays current.
            _allTags = Repo.GetTags();
            DbEditor_TagList_Panel.Children.Clear();
            foreach (var t in _allTags.Where(t => t.Category == DbEditorTagCategory))
                DbEditor_TagList_Panel.Children.Add(EditorRow(t.Name, ("Delete", () => { Repo.DeleteTag(t.Id); ShowDbEditorTags(); })));
        }

        private void DbEditor_AddTag_Click(object sender, RoutedEventArgs e)
        {
            string name = DbEditor_NewTag_TB.Text.Trim(), category = DbEditorTagCategory;
            // A blank name, or no tag category selected, adds nothing.
            if (name == "" || category == null) return;
            // A deleted tag of the same name comes back rather than a second one being made.
            var tag = Repo.FindInactiveTag(name, category) ?? new CompanyTag { Name = name, Category = category };
            // A revived inactive tag must be marked active again before it is saved.
            tag.IsActive = true;
            Repo.UpsertTag(tag);
            DbEditor_NewTag_TB.Text = "";
            ShowDbEditorTags();
        }

        private void DbEditor_ResourceSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            string q = DbEditor_ResourceSearch_TB.Text.Trim();
            DbEditor_ResourceList_Panel.Children.Clear();
            // A blank query lists all resources, and any other query lists only the search
            // results. Rates are formatted with "0.##", so 45.5 shows as "45.5" and 40 as "40".
            foreach (var r in q == "" ? Repo.GetResources() : Repo.SearchResources(q))
                DbEditor_ResourceList_Panel.Children.Add(EditorRow($"{r.DisplayLabel}  {r.ResourceType}  {r.Email}  ${r.HourlyRate:0.##}/h",
                    ("Edit", () => EditDbResource(r)),
                    ("Delete", () => { Repo.DeleteResource(r.Id); _allResources = Repo.GetResources(); DbEditor_ResourceSearch_TextChanged(null, null); })));
        }

        /// <summary>
        /// Passing null clears the form and the edit target, so the next save creates a new
        /// resource.
        /// </summary>
        private void EditDbResource(ResourceRecord r)
        {
            _dbEditorEditingResource = r;
            DbEditor_NewResource_Name_TB.Text = r?.Name ?? "";
            DbEditor_NewResource_Role_TB.Text = r?.Role ?? "";
            DbEditor_NewResource_Type_TB.Text = r?.ResourceType ?? "";
            DbEditor_NewResource_Email_TB.Text = r?.Email ?? "";
            DbEditor_NewResource_Rate_TB.Text = r == null ? "" : r.HourlyRate.ToString();
        }

        private void DbEditor_AddResource_Click(object sender, RoutedEventArgs e)
        {
            if (DbEditor_NewResource_Name_TB.Text.Trim() == "") { DbEditor_Status_TB.Text = "Enter a name."; return; }
            var r = _dbEditorEditingResource ?? new ResourceRecord();
            r.Name = DbEditor_NewResource_Name_TB.Text.Trim();
            r.Role = DbEditor_NewResource_Role_TB.Text.Trim();
            r.ResourceType = DbEditor_NewResource_Type_TB.Text.Trim();
            r.Email = DbEditor_NewResource_Email_TB.Text.Trim();
            // An unreadable rate is saved as 0.
            r.HourlyRate = double.TryParse(DbEditor_NewResource_Rate_TB.Text, out double rate) ? rate : 0;
            // When Edit loaded a record, this updates that record; otherwise it creates a new one.
            Repo.UpsertResource(r);
            _allResources = Repo.GetResources();
            // The form is reset afterwards, so a second Save without pressing Edit creates a fresh
            // resource.
            EditDbResource(null);
            DbEditor_Status_TB.Text = $"Saved {r.Name}.";
            DbEditor_ResourceSearch_TextChanged(sender, null);
        }

        private void DbEditor_CompanyResSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            string q = DbEditor_CompanyResSearch_TB.Text.Trim();
            DbEditor_CompanyResList_Panel.Children.Clear();
            // A blank query lists every bookable resource; rows offer Delete only, since there is
            // no editing.
            foreach (var r in q == "" ? Repo.GetBookableResources() : Repo.SearchBookableResources(q))
                DbEditor_CompanyResList_Panel.Children.Add(EditorRow($"{r.Name}  ({r.ResourceType})  {r.Location}  {r.OutlookEmail}",
                    ("Delete", () => { Repo.DeleteBookableResource(r.Id); DbEditor_CompanyResSearch_TextChanged(null, null); })));
        }

        private void DbEditor_AddCompanyResource_Click(object sender, RoutedEventArgs e)
        {
            if (DbEditor_NewCompanyRes_Name_TB.Text.Trim() == "") { DbEditor_Status_TB.Text = "Enter a name."; return; }
            // An unreadable or blank capacity is saved as 0.
            int.TryParse(DbEditor_NewCompanyRes_Capacity_TB.Text, out int capacity);
            // Every save makes a new bookable resource, because the form never loads an existing
            // one.
            Repo.UpsertBookableResource(new BookableResourceRecord
            {
                Name = DbEditor_NewCompanyRes_Name_TB.Text.Trim(),
                ResourceType = DbEditor_NewCompanyRes_Type_CB.Text.Trim(),
                OutlookEmail = DbEditor_NewCompanyRes_Email_TB.Text.Trim(),
                Location = DbEditor_NewCompanyRes_Location_TB.Text.Trim(),
                Capacity = capacity
            });
            // The type box is not cleared, so the next entry keeps the type last used.
            DbEditor_NewCompanyRes_Name_TB.Text = DbEditor_NewCompanyRes_Email_TB.Text = DbEditor_NewCompanyRes_Location_TB.Text = DbEditor_NewCompanyRes_Capacity_TB.Text = "";
            DbEditor_CompanyResSearch_TextChanged(sender, null);
        }

        private void ShowDbSettings()
        {
            DbSettings_FolderPath_TB.Text = App._UserPreferences.CompanyDbFolderPath;
            var me = MyResource;
            DbSettings_CurrentResource_TB.Text = me?.Name ?? "(not set)";
            DbSettings_CurrentRole_TB.Text = me?.Role ?? "";
            // Setting SelectedItem raises the selection handler, which resets the pending pick to
            // the current resource, or to null when there is none.
            DbSettings_Resource_CB.ItemsSource = _allResources;
            DbSettings_Resource_CB.SelectedItem = me;
        }

        private void DbSettings_BrowsePath_Click(object sender, RoutedEventArgs e)
        {
            string folder = RalreNia.BrowseForFolder("Company database folder", DbSettings_FolderPath_TB.Text, this);
            if (folder == null) return;
            // Unlike Connect, the browsed folder is linked without an existence check, and then
            // tags and resources are reloaded from it.
            LinkCompanyFolder(folder);
            LoadCompanyData();
            ShowDbSettings();
        }

        /// <summary>
        /// A pick only becomes pending; the identity changes only when Save is pressed.
        /// </summary>
        private void DbSettings_Resource_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
            _dbSettingsPendingResource = DbSettings_Resource_CB.SelectedItem as ResourceRecord;

        private void DbSettings_SaveResource_Click(object sender, RoutedEventArgs e)
        {
            if (_dbSettingsPendingResource == null) { DbSettings_ResourceStatus_TB.Text = "Pick a resource."; return; }
            // The new identity is written to the preferences straight away, and every record
            // written afterwards carries the new name.
            App._UserPreferences.MyResourceId = _dbSettingsPendingResource.Id;
            App._SaveAndLoadHandler.SaveUserPreferences();
            DbSettings_ResourceStatus_TB.Text = $"You are now {_dbSettingsPendingResource.Name}.";
            ShowDbSettings();
        }
    }
}
