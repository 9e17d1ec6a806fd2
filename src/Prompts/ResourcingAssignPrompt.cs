/*
 * Shows a searchable list of projects, each tagged with a master status looked up from its local
 * Kanban status index. The chosen result is returned through read-only properties once the window
 * closes. The constructor projects and sorts the projects into _allItems once, and ApplyFilter
 * copies matches into _filtered, which the list is bound to. A project pick, a preset button or
 * the clear button fills the result properties, sets DialogResult to true and closes the window;
 * cancel sets it to false. Callers should read the properties only after a true result.
 */
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LittleHelper.Prompts;

// ---------------------------------------------------------------------------
// Resource Cell Assign Prompt
//
// Lets the user fill the selected cells on the Resource Schedule with:
//   - A project from the Kanban list (Job Number + Description + Status).
//     The blank seed column is intentionally excluded. The cell colour
//     comes from the master status resolved for that project.
//   - A preset event (Leave / Public Holiday / Other), shown on the cell
//     as just its label (no job number, no master status).
//   - Nothing (clear the cell).
//
// Selection is exposed via SelectedLabel / SelectedJobNumber /
// SelectedMasterStatus / IsPreset / ShouldClear.
// ---------------------------------------------------------------------------

/// <summary>
/// Lightweight projection of a ProjectListInfo plus its master status,
/// which the prompt binds against.
/// </summary>
public class ResourcingProjectItem
{
    public string                          JobNumber         { get; set; } = "";
    public string                          JobDescription    { get; set; } = "";
    public TeamMasterStatusRecord          MasterStatus      { get; set; }
    /// <summary>
    /// A new brush is built on every read; a null status, or a ColorHex that fails to convert (the
    /// catch takes any exception), gives the same dark grey (80,80,80).
    /// </summary>
    public Brush                           MasterStatusBrush
    {
        get
        {
            if (MasterStatus == null)
                return new SolidColorBrush(Color.FromRgb(80, 80, 80));
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(MasterStatus.ColorHex));
            }
            catch
            {
                return new SolidColorBrush(Color.FromRgb(80, 80, 80));
            }
        }
    }
}

public partial class ResourcingAssignPrompt : Window
{
    // ------------------------------------------------------------------
    //  Bound inputs
    // ------------------------------------------------------------------
    private readonly List<ResourcingProjectItem> _allItems = new();
    /// <summary>
    /// Bound as the list's ItemsSource and refilled in place, so the visible list follows every
    /// filter change through collection notifications.
    /// </summary>
    private readonly ObservableCollection<ResourcingProjectItem> _filtered = new();

    /// <summary>
    /// These keep their defaults until a commit handler runs, so a cancelled dialog leaves them
    /// false, null or empty.
    /// </summary>
    public TeamMasterStatusRecord  SelectedMasterStatus { get; private set; }
    public bool                    IsPreset             { get; private set; }
    public bool                    ShouldClear          { get; private set; }
    public string                  SelectedLabel        { get; private set; } = "";
    public string                  SelectedJobNumber    { get; private set; } = "";

    // ------------------------------------------------------------------
    //  Ctor
    // ------------------------------------------------------------------
    public ResourcingAssignPrompt(
        IEnumerable<ProjectListInfo>             projects,
        List<TeamStatusMappingRecord>            mappings,
        List<TeamMasterStatusRecord>             masterStatuses,
        int                                      selectedCellCount)
    {
        // Must run first, since the named controls used below are null until the markup is loaded.
        InitializeComponent();

        // Banner text
        txtCellCount.Text = selectedCellCount == 1
            ? "1 cell selected"
            : $"{selectedCellCount} cells selected";

        // A null list is treated as empty, so every project then resolves to no master status and
        // sorts to the bottom.
        var mappingsList       = mappings       ?? new List<TeamStatusMappingRecord>();
        var masterStatusesList = masterStatuses ?? new List<TeamMasterStatusRecord>();

        // Build projection list - skip the Kanban's blank seed column.
        foreach (var p in projects)
        {
            if (p.IsKanbanGhostColumnSeed) continue;

            // Yields null when the project's status index has no usable mapping or the mapped id
            // matches no master record.
            var master = ResolveMaster(p.Status, mappingsList, masterStatusesList);
            _allItems.Add(new ResourcingProjectItem
            {
                JobNumber      = p.JobNumber ?? "",
                JobDescription = p.JobDescription ?? "",
                MasterStatus   = master
            });
        }

        // Sort: master-status rows first (alphabetical by label), then
        // unmapped rows (alphabetical by job number) at the bottom.
        var sorted = _allItems
            .OrderBy(i => i.MasterStatus == null ? 1 : 0)
            .ThenBy(i => i.MasterStatus?.Label ?? "")
            .ThenBy(i => i.JobNumber)
            .ToList();
        // sorted is a separate list from ToList, so clearing _allItems does not lose the items.
        // For example, rows with labels Active/J2, none/J1 and Active/J1 end up ordered Active/J1,
        // Active/J2, none/J1.
        _allItems.Clear();
        _allItems.AddRange(sorted);

        lstProjects.ItemsSource = _filtered;
        // An empty query keeps every item, so the list opens showing all projects.
        ApplyFilter("");

        // Focus tracking for the search placeholder
        txtSearch.GotFocus  += (_, _) => txtSearchPlaceholder.Visibility = Visibility.Collapsed;
        // The placeholder comes back on focus loss only when the box is empty, so typed text stays
        // uncovered.
        txtSearch.LostFocus += (_, _) =>
        {
            if (string.IsNullOrEmpty(txtSearch.Text))
                txtSearchPlaceholder.Visibility = Visibility.Visible;
        };
    }

    // ------------------------------------------------------------------
    //  Filtering
    // ------------------------------------------------------------------
    private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        => ApplyFilter(txtSearch.Text);

    private void ApplyFilter(string raw)
    {
        // A null or whitespace-only query trims to empty and matches everything.
        var q = raw?.Trim() ?? "";
        _filtered.Clear();

        foreach (var item in _allItems)
        {
            if (!string.IsNullOrEmpty(q))
            {
                var hitNum   = item.JobNumber.IndexOf(q,      StringComparison.OrdinalIgnoreCase) >= 0;
                var hitDesc  = item.JobDescription.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                // The label is tested only when the number and description both missed. A null
                // MasterStatus turns into -1, so that row can match only on number or description;
                // for example, "act" matches a row whose label is "Active".
                var hitLabel = !hitNum && !hitDesc
                               && (item.MasterStatus?.Label.IndexOf(q, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
                if (!hitNum && !hitDesc && !hitLabel) continue;
            }
            _filtered.Add(item);
        }
    }

    // ------------------------------------------------------------------
    //  Selection / commit handlers
    // ------------------------------------------------------------------
    private void lstProjects_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Find the clicked ListViewItem.
        var dep = e.OriginalSource as DependencyObject;
        // Climbs the visual tree from the element actually clicked, such as a text block inside a
        // row, up to its row container; a click outside any row reaches null and is ignored.
        while (dep != null && !(dep is ListViewItem))
            dep = VisualTreeHelper.GetParent(dep);

        if (dep is not ListViewItem lvi) return;
        if (lvi.DataContext is not ResourcingProjectItem item) return;

        ConfirmProjectSelection(item);
    }

    /// <summary>
    /// Any selection change confirms and closes the window, whether made with the mouse or the
    /// keyboard. Clearing _filtered while a row is selected raises this event with no selected
    /// item, and the type test skips it.
    /// </summary>
    private void lstProjects_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Single click also confirms.
        if (lstProjects.SelectedItem is ResourcingProjectItem item)
            ConfirmProjectSelection(item);
    }

    private void ConfirmProjectSelection(ResourcingProjectItem item)
    {
        // Falls back to the job number when the description is blank, so "  " with job "J100"
        // gives the label "J100".
        SelectedLabel        = string.IsNullOrWhiteSpace(item.JobDescription)
                                  ? item.JobNumber
                                  : item.JobDescription;
        SelectedJobNumber    = item.JobNumber;
        SelectedMasterStatus = item.MasterStatus;
        IsPreset             = false;
        ShouldClear          = false;
        DialogResult         = true;
        Close();
    }

    private void btnPreset_Click(object sender, RoutedEventArgs e)
    {
        // The label comes from the clicked button's Tag; a button without a Tag yields an empty
        // label.
        var label = (sender as Button)?.Tag?.ToString() ?? "";
        SelectedLabel        = label;
        SelectedJobNumber    = "";      // presets never carry a job number
        SelectedMasterStatus = null;
        IsPreset             = true;
        ShouldClear          = false;
        DialogResult         = true;
        Close();
    }

    private void btnClear_Click(object sender, RoutedEventArgs e)
    {
        // Only ShouldClear is set here, so the other result properties keep their defaults and
        // callers must test ShouldClear before using them.
        ShouldClear  = true;
        DialogResult = true;
        Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a modal window already closes it; the explicit Close matches the
        // other handlers.
        DialogResult = false;
        Close();
    }

    // ------------------------------------------------------------------
    //  Helpers
    // ------------------------------------------------------------------
    private static TeamMasterStatusRecord ResolveMaster(
        int localStatusIndex,
        List<TeamStatusMappingRecord> mappings,
        List<TeamMasterStatusRecord>  masterStatuses)
    {
        // The first mapping with a matching index wins, and any later duplicates are ignored. The
        // result is null when there is no mapping, its MasterStatusId is blank, or no master
        // record has that Id.
        var mapping = mappings.FirstOrDefault(m => m.LocalStatusIndex == localStatusIndex);
        if (mapping == null || string.IsNullOrWhiteSpace(mapping.MasterStatusId))
            return null;
        return masterStatuses.FirstOrDefault(ms => ms.Id == mapping.MasterStatusId);
    }
}
