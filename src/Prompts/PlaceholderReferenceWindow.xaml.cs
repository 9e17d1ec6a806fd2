/*
 * Shows a searchable reference of placeholder names, each with a description and a sample value,
 * as three-column card grids under category headings. The constructor builds the fixed list once
 * into _allPlaceholders and renders it. Every search keystroke rebuilds _filteredPlaceholders from
 * that master list and redraws the whole panel. Clicking a card copies its name wrapped in braces,
 * flashes the card's border and shows a notice for two seconds. Pressing the left button on the
 * window lets it be dragged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// Interaction logic for PlaceholderReferenceWindow.xaml
    /// </summary>
    public partial class PlaceholderReferenceWindow : Window
    {
        /// <summary>
        /// Master list in the order the categories are added; after LoadPlaceholders it is only
        /// read.
        /// </summary>
        private List<PlaceholderInfo> _allPlaceholders;
        /// <summary>
        /// Subset currently on screen. It is always a separate list, so reassigning it never alters
        /// _allPlaceholders, and its count feeds VisibleCount_TB.
        /// </summary>
        private List<PlaceholderInfo> _filteredPlaceholders;

        /// <summary>
        /// The order matters. LoadPlaceholders creates _filteredPlaceholders, which
        /// RenderPlaceholders reads, and both touch named XAML elements that exist only after
        /// InitializeComponent.
        /// </summary>
        public PlaceholderReferenceWindow()
        {
            InitializeComponent();
            LoadPlaceholders();
            RenderPlaceholders();
        }

        /// <summary>
        /// Fills the master list one category at a time. The examples are fixed strings shown on
        /// the cards, not values worked out from any job or the clock.
        /// </summary>
        private void LoadPlaceholders()
        {
            _allPlaceholders = new List<PlaceholderInfo>();

            // Date/Time
            AddCategory("Date & Time", new[]
            {
                new PlaceholderInfo("Today", "Current date", "15/02/2025"),
                new PlaceholderInfo("TodayLong", "Current date (long format)", "Friday, 15 February 2025"),
                new PlaceholderInfo("TodayShort", "Current date (short)", "15/02/25"),
                new PlaceholderInfo("Year", "Current year", "2025"),
                new PlaceholderInfo("Month", "Current month", "February"),
                new PlaceholderInfo("MonthShort", "Current month (short)", "Feb"),
                new PlaceholderInfo("Day", "Day of month", "15"),
                new PlaceholderInfo("DayName", "Day of week", "Friday"),
                new PlaceholderInfo("Time", "Current time (24h)", "14:30"),
                new PlaceholderInfo("Time12", "Current time (12h)", "2:30 PM"),
                new PlaceholderInfo("DateTime", "Date and time", "15/02/2025 14:30")
            });

            // Basic Job Info
            AddCategory("Basic Job Information", new[]
            {
                new PlaceholderInfo("JobNumber", "Job number", "2024-1234"),
                new PlaceholderInfo("JobName", "Job name", "Smith Residence"),
                new PlaceholderInfo("JobAddress", "Job address", "123 Main Street"),
                new PlaceholderInfo("JobPostcode", "Job postcode", "4000"),
                new PlaceholderInfo("JobLot", "Job lot/RP number", "Lot 45 RP123456"),
                new PlaceholderInfo("JobLotAddress", "Job lot address", "Lot 45 RP123456"),
                new PlaceholderInfo("JobCouncil", "Council name", "Brisbane City Council")
            });

            // Job Details
            AddCategory("Job Details", new[]
            {
                new PlaceholderInfo("JobClient", "Client name", "John Smith"),
                new PlaceholderInfo("JobScope", "Scope of work", "Structural design"),
                new PlaceholderInfo("Department", "Department", "Civil"),
                new PlaceholderInfo("JobType", "Job type", "Residential")
            });

            // Folder Paths
            AddCategory("Folder Paths", new[]
            {
                new PlaceholderInfo("MainFolder", "Main project folder", "P:\\Projects\\2024-1234"),
                new PlaceholderInfo("JobFolder", "Job folder (same as MainFolder)", "P:\\Projects\\2024-1234"),
                new PlaceholderInfo("FolderDescription", "Folder description", "Smith Residence"),
                new PlaceholderInfo("ConstructionFolder", "Construction folder", "P:\\...\\Construction"),
                new PlaceholderInfo("DrawingsFolder", "Current drawings folder", "P:\\...\\Drawings\\Current"),
                new PlaceholderInfo("CurrentDrawingsFolder", "Current drawings folder", "P:\\...\\Drawings\\Current"),
                new PlaceholderInfo("CorrespondenceFolder", "Correspondence folder", "P:\\...\\Correspondence"),
                new PlaceholderInfo("CurrentFolder", "Current folder", "P:\\...\\Current"),
                new PlaceholderInfo("MarkupsFolder", "Markups folder", "P:\\...\\Markups")
            });

            // Form 15/12
            AddCategory("Form 15/12 Fields", new[]
            {
                new PlaceholderInfo("F15Scope", "Form 15 scope", "Structural inspection"),
                new PlaceholderInfo("F15Standards", "Form 15 standards", "AS 3600"),
                new PlaceholderInfo("F15ReferencedDoc", "Form 15 referenced documents", "Drawing 001"),
                new PlaceholderInfo("F12Scope", "Form 12 scope", "Compliance assessment")
            });

            // Your Info
            AddCategory("Your Information", new[]
            {
                new PlaceholderInfo("MyName", "Your name", "John Engineer"),
                new PlaceholderInfo("MyCompany", "Your company", "ABC Engineering"),
                new PlaceholderInfo("MyPhone", "Your phone", "(07) 1234 5678"),
                new PlaceholderInfo("MyMobile", "Your mobile", "0412 345 678"),
                new PlaceholderInfo("MyEmail", "Your email", "john@example.com"),
                new PlaceholderInfo("MyAddress", "Your address", "456 Business St"),
                new PlaceholderInfo("MySuburb", "Your suburb", "Brisbane"),
                new PlaceholderInfo("MyState", "Your state", "QLD"),
                new PlaceholderInfo("MyPostcode", "Your postcode", "4000"),
                new PlaceholderInfo("MyLicenceClass", "Your licence class", "RPEQ"),
                new PlaceholderInfo("MyLicenceNumber", "Your licence number", "12345"),
                new PlaceholderInfo("MyPosition", "Your position", "Senior Engineer")
            });

            // Progress/Status
            AddCategory("Progress & Status", new[]
            {
                new PlaceholderInfo("Progress", "Progress amount (0-10)", "5"),
                new PlaceholderInfo("Status", "Status code", "2"),
                new PlaceholderInfo("DueDate", "Due date", "31/03/2025")
            });

            // SubTasks - Basic
            AddCategory("SubTasks - Basic", new[]
            {
                new PlaceholderInfo("SubTasksList", "List of all subtasks with progress & dates", "1. Design ✓ (8/10) - Due: 15/03\\n2. Submit (5/10) - Due: 31/03"),
                new PlaceholderInfo("SubTasksCount", "Total number of subtasks", "3"),
                new PlaceholderInfo("SubTasksCompleted", "Number of completed subtasks", "1"),
                new PlaceholderInfo("SubTasksPending", "Number of pending subtasks", "2")
            });

            // SubTasks - Detailed
            AddCategory("SubTasks - Detailed", new[]
            {
                new PlaceholderInfo("SubTasksDetailed", "Detailed multi-line subtask list", "1. Design\\n   Status: Completed ✓\\n   Progress: 8/10\\n   Due: 15/03/2025"),
                new PlaceholderInfo("SubTasksTable", "Tab-separated for Word tables", "1\\tDesign\\t✓\\t8/10\\t15/03/2025"),
                new PlaceholderInfo("SubTasksAvgProgress", "Average progress across all tasks", "4"),
                new PlaceholderInfo("SubTasksNextDue", "Next incomplete task due date", "31/03/2025")
            });

            // The filter starts out equal to everything. It is a copy, so later reassignments
            // leave the master list intact.
            _filteredPlaceholders = new List<PlaceholderInfo>(_allPlaceholders);
            // UpdateCounts reads both lists, so it can only run once the filtered copy exists.
            UpdateCounts();
        }

        /// <summary>
        /// Stamps each entry with the category name before appending it. Grouping and search both
        /// rely on Category, and this is the only place it is set.
        /// </summary>
        private void AddCategory(string categoryName, PlaceholderInfo[] placeholders)
        {
            foreach (var placeholder in placeholders)
            {
                placeholder.Category = categoryName;
                _allPlaceholders.Add(placeholder);
            }
        }

        /// <summary>
        /// Throws away every header and card, then rebuilds the panel from _filteredPlaceholders.
        /// No card survives a search, and categories with no matches get no heading at all.
        /// </summary>
        private void RenderPlaceholders()
        {
            PlaceholderContainer_SP.Children.Clear();

            // Groups are sorted alphabetically by category name, not by load order, so "Basic Job
            // Information" comes before "Date & Time". Within a group, cards keep their load
            // order.
            var groupedByCategory = _filteredPlaceholders
                .GroupBy(p => p.Category)
                .OrderBy(g => g.Key);

            foreach (var category in groupedByCategory)
            {
                // Category Header
                var header = new TextBlock
                {
                    Text = category.Key,
                    Style = (Style)Resources["CategoryHeader"]
                };
                PlaceholderContainer_SP.Children.Add(header);

                // Placeholder Grid
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 16) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Cards fill left to right, three per row. For example, the fifth card (index 4)
                // lands at row 1, column 1.
                int row = 0, col = 0;
                foreach (var placeholder in category)
                {
                    var card = CreatePlaceholderCard(placeholder);
                    
                    // Rows are added only when a card first needs them, so a group of four cards
                    // gets exactly two auto-height rows.
                    if (row >= grid.RowDefinitions.Count)
                    {
                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    }

                    Grid.SetRow(card, row);
                    Grid.SetColumn(card, col);
                    grid.Children.Add(card);

                    col++;
                    if (col >= 3)
                    {
                        col = 0;
                        row++;
                    }
                }

                // The grid's bottom margin of 16 separates each category block from the next
                // header.
                PlaceholderContainer_SP.Children.Add(grid);
            }

            // Counts are refreshed after every render, so VisibleCount_TB follows the current
            // filter.
            UpdateCounts();
        }

        /// <summary>
        /// The card's Tag holds its PlaceholderInfo, so the single shared click handler can tell
        /// which entry was clicked.
        /// </summary>
        private Border CreatePlaceholderCard(PlaceholderInfo placeholder)
        {
            var card = new Border
            {
                Style = (Style)Resources["PlaceholderCard"],
                Tag = placeholder
            };

            var stackPanel = new StackPanel();

            // Triple braces in the interpolated string produce literal braces around the name, so
            // "Today" shows as {Today}, matching what a click copies.
            var nameText = new TextBlock
            {
                Text = $"{{{placeholder.Name}}}",
                Style = (Style)Resources["PlaceholderName"]
            };
            stackPanel.Children.Add(nameText);

            var descText = new TextBlock
            {
                Text = placeholder.Description,
                Style = (Style)Resources["PlaceholderDescription"]
            };
            stackPanel.Children.Add(descText);

            var exampleText = new TextBlock
            {
                Text = $"→ {placeholder.Example}",
                Style = (Style)Resources["PlaceholderExample"]
            };
            stackPanel.Children.Add(exampleText);

            card.Child = stackPanel;

            // Click to copy
            card.MouseLeftButtonDown += PlaceholderCard_Click;

            // Every card is wired to the same PlaceholderCard_Click handler before it is returned
            // for placement in the grid.
            return card;
        }

        /// <summary>
        /// Reacts only when the sender is a Border carrying a PlaceholderInfo. It copies, for
        /// example, {JobNumber}, then animates the border colour to blue over 100 ms and back
        /// again.
        /// </summary>
        private void PlaceholderCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border card && card.Tag is PlaceholderInfo placeholder)
            {
                try
                {
                    // Clipboard access can throw while another process holds the clipboard. The
                    // catch turns that into an error message box, so the notice and flash are
                    // skipped.
                    Clipboard.SetText($"{{{placeholder.Name}}}");
                    ShowCopiedNotification(placeholder.Name);

                    // Visual feedback
                    var storyboard = new Storyboard();
                    // AutoReverse brings the colour back after reaching the target, so the whole
                    // flash lasts 200 ms.
                    var colorAnimation = new ColorAnimation
                    {
                        To = System.Windows.Media.Color.FromRgb(74, 158, 255),
                        Duration = TimeSpan.FromMilliseconds(100),
                        AutoReverse = true
                    };
                    Storyboard.SetTarget(colorAnimation, card);
                    // This property path reaches into the border's brush, so it works only when
                    // the card's BorderBrush is a SolidColorBrush.
                    Storyboard.SetTargetProperty(colorAnimation, new PropertyPath("(Border.BorderBrush).(SolidColorBrush.Color)"));
                    storyboard.Children.Add(colorAnimation);
                    storyboard.Begin();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to copy to clipboard: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes the copied name into the notice and makes it visible. Each call starts its own
        /// timer, which hides the notice when it fires.
        /// </summary>
        private void ShowCopiedNotification(string placeholderName)
        {
            CopiedNotification_TB.Text = $"Copied: {{{placeholderName}}}";
            CopiedNotification_TB.Visibility = Visibility.Visible;

            // Hide after 2 seconds
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            // Stopping the timer inside its own handler makes it fire once rather than every two
            // seconds.
            timer.Tick += (s, e) =>
            {
                CopiedNotification_TB.Visibility = Visibility.Collapsed;
                timer.Stop();
            };
            timer.Start();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Null text becomes empty. The query is trimmed and lowercased so it can be compared
            // against lowercased fields as a substring.
            string searchText = SearchBox_TB.Text?.Trim().ToLower() ?? "";

            // An empty or blank query restores the full list.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                _filteredPlaceholders = new List<PlaceholderInfo>(_allPlaceholders);
            }
            else
            {
                // An entry matches if the query appears in its name, description, category or
                // example. For example, "folder" matches all nine Folder Paths entries through
                // their category name.
                _filteredPlaceholders = _allPlaceholders.Where(p =>
                    p.Name.ToLower().Contains(searchText) ||
                    p.Description.ToLower().Contains(searchText) ||
                    p.Category.ToLower().Contains(searchText) ||
                    p.Example.ToLower().Contains(searchText)
                ).ToList();
            }

            // The redraw also refreshes the visible count.
            RenderPlaceholders();
        }

        /// <summary>
        /// The total is always the full list size; the visible count is what the current search
        /// shows.
        /// </summary>
        private void UpdateCounts()
        {
            TotalCount_TB.Text = _allPlaceholders.Count.ToString();
            VisibleCount_TB.Text = _filteredPlaceholders.Count.ToString();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// DragMove is valid only while the left button is down, which is why the state is checked
        /// first.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Holder for one reference entry; Category is filled in later by AddCategory rather than
        /// by the constructor.
        /// </summary>
        private class PlaceholderInfo
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string Example { get; set; }
            public string Category { get; set; }

            public PlaceholderInfo(string name, string description, string example)
            {
                Name = name;
                Description = description;
                Example = example;
            }
        }
    }
}
