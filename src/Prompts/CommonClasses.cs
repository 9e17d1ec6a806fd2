/*
 * Defines the WPF data models for the prompts, plus one adorner that draws a sort arrow on a
 * column header. Some types implement INotifyPropertyChanged so bindings refresh when chosen
 * properties change; the others are plain property bags that bindings read without change notices.
 * ProjectListInfo and SubTaskInfo use the same due-date colouring rule, exposed as a computed
 * brush that both JSON serializers skip. TreeNode builds its hierarchy only through AddChild,
 * which links the child to its parent and expands the parent.
 */
using Google.Cloud.Firestore;
using Google.Cloud.Firestore.V1;
using LittleHelper.Scripts;
using LittleHelper.Services;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// Parent can only be set through AddChild. Children is observable, so a bound tree view picks
    /// up additions without a reset.
    /// </summary>
    public class TreeNode : INotifyPropertyChanged
    {
        private string _name;
        private bool _isExpanded;
        public NodeKind Kind { get; }
        public TreeNode Parent { get; private set; }
        public ObservableCollection<TreeNode> Children { get; } = new ObservableCollection<TreeNode>();
        /// <summary>
        /// Assigning through the Name setter raises PropertyChanged here too, before any handler
        /// can have been attached.
        /// </summary>
        public TreeNode(NodeKind kind, string name) { Kind = kind; Name = name; }

        public string Name
        {
            get => _name;
            // Raises a change on every assignment, even when the value is unchanged, unlike the
            // SetField-based classes below.
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }
        public void AddChild(TreeNode child)
        {
            // Parent is linked before the node enters Children, so a CollectionChanged handler
            // already sees child.Parent set. Adding the same node to a second parent re-points
            // Parent but leaves it in the first parent's Children.
            child.Parent = this;
            Children.Add(child);
            // It is this parent node, not the child, that becomes expanded, which makes the new
            // child visible in the tree.
            IsExpanded = true; // Newly added node expands
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName would fill in the caller's name, but every call in this class passes
        /// nameof explicitly.
        /// </summary>
        void OnPropertyChanged([CallerMemberName] string p = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
    /// <summary>
    /// Draws a small black triangle near the right edge of the adorned element, pointing up for
    /// ascending and down for descending. Direction is fixed at construction, so flipping the sort
    /// needs a new adorner.
    /// </summary>
    public class SortAdorner : Adorner
    {
        /// <summary>
        /// Both triangles are 7 units wide and 4 tall, parsed once and shared by all instances.
        /// </summary>
        private static Geometry ascGeometry =
            Geometry.Parse("M 0 4 L 3.5 0 L 7 4 Z");
        private static Geometry descGeometry =
            Geometry.Parse("M 0 0 L 3.5 4 L 7 0 Z");
        public ListSortDirection Direction { get; private set; }
        public SortAdorner(UIElement element, ListSortDirection dir)
            : base(element)
        {
            Direction = dir;
        }
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // Elements narrower than 20 units get no arrow, since the triangle sits 15 units in
            // from the right edge.
            if (AdornedElement.RenderSize.Width < 20) return;
            // Example: a 100 x 25 header puts the triangle's origin at (85, 10), so the 7-wide
            // shape ends 8 units before the right edge and sits about halfway down.
            TranslateTransform transform = new TranslateTransform
                (AdornedElement.RenderSize.Width - 15,
                (AdornedElement.RenderSize.Height - 5) / 2);
            drawingContext.PushTransform(transform);
            Geometry geometry = ascGeometry;
            if (Direction == ListSortDirection.Descending)
                geometry = descGeometry;
            drawingContext.DrawGeometry(Brushes.Black, null, geometry);
            // Pop undoes the PushTransform; without it the translation would carry into anything
            // drawn later on this context.
            drawingContext.Pop();
        }
    }

    /// <summary>
    /// Only JobDescription and DueDate raise PropertyChanged; every other property is an
    /// auto-property, so changes to it do not reach bindings on their own.
    /// </summary>
    public class ProjectListInfo : INotifyPropertyChanged
    {
        public string JobNumber { get; set; }
        // ★ CHANGED: Notify UI when job description changes (for WhereUsed syncing)
        private string _jobDescription;
        public string JobDescription
        {
            get => _jobDescription;
            set
            {
                // Equal values are skipped, so writing back the same description raises no change
                // event.
                if (_jobDescription == value) return;
                _jobDescription = value;
                OnPropertyChanged(nameof(JobDescription));
            }
        }
        public string Scope { get; set; }
        public int ProgressAmount { get; set; } = 0;
        public int SortOrder { get; set; } = 0;
        public string CompanyLinkedJobNumber { get; set; } = "";
        private DateTime? _dueDate;
        public DateTime? DueDate
        {
            get => _dueDate;
            set
            {
                // Unlike JobDescription, this setter raises on every assignment. It also raises
                // for DueDateBackground, because that brush is computed from this date.
                _dueDate = value;
                OnPropertyChanged(nameof(DueDate));         // ★ CHANGED
                OnPropertyChanged(nameof(DueDateBackground)); // ★ CHANGED
            }
        }
        public int Status { get; set; } = 0; // 0 = Temp, 1 = Enquiry, 2 = Won, 3 = Lost

        public string JobMainFolderPath { get; set; } = null;
        /// <summary>
        /// Adding or removing sub-tasks notifies bound lists, but replacing the whole collection
        /// through the setter raises nothing.
        /// </summary>
        public ObservableCollection<SubTaskInfo> SubTasks { get; set; } = new ObservableCollection<SubTaskInfo>();
        public bool IsKanbanGhostColumnSeed { get; set; }
        public string WebInfoData { get; set; } = string.Empty;
        public string JobName { get; set; } = string.Empty;
        public string F15Scope { get; set; } = string.Empty;
        public string F12Scope { get; set; } = string.Empty;
        public string F15Standards { get; set; } = string.Empty;
        public string F15ReferencedDoc { get; set; } = string.Empty;
        public List<WhoCategory> WhoCategories { get; set; } = new List<WhoCategory>();
        public string JobClient { get; set; }   // client checkbox + call
        public string Department { get; set; } // last non-"Yes"/"No" answer
        public List<DeliverableItem> Deliverables { get; set; } = new List<DeliverableItem>();


        // NEW: cache folder paths from MakeJobFolder
        public string ConstructionFolderPath { get; set; }
        public string CurrentDrawingsFolderPath { get; set; }
        public string CorrespondenceFolderPath { get; set; }
        public string CurrentFolderPath { get; set; }
        // new folder fields:
        public string MarkupsFolderPath { get; set; }
        public string IssuedFolderPath { get; set; }
        public string IncomingFolderPath { get; set; }
        public string QAFolderPath { get; set; }


        public string CustomVarData { get; set; } = string.Empty;
        public List<JobTaskInfo> JobTasks { get; set; } = new List<JobTaskInfo>();
        public string CustomField1 { get; set; }
        public string CustomField2 { get; set; }
        public string CustomField3 { get; set; }
        public string CustomField4 { get; set; }
        public string CustomField5 { get; set; }
        public string JobAddress { get; set; }
        public string JobPostcode { get; set; }
        public string JobLotAddress { get; set; }
        public string JobCouncil { get; set; }


        public ProjectClientInfo ClientInfo { get; set; } = new ProjectClientInfo();
        public List<ProjectContactSnapshot> KeyContacts { get; set; } = new List<ProjectContactSnapshot>();

        /// <summary>
        /// Job-specific shortcuts/build tools. Shown under the normal Build Tools category.
        /// </summary>
        public List<ProjectSpecificShortcut> ProjectShortcuts { get; set; } = new List<ProjectSpecificShortcut>();

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Both the Newtonsoft and System.Text.Json attributes are present, so neither serializer
        /// writes this UI brush into saved data.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Brush DueDateBackground          // ★ ADDED (UI-only)
        {
            get
            {
                if (!DueDate.HasValue) return System.Windows.Media.Brushes.Transparent;
                // Compares dates only, ignoring time of day. Example: due yesterday gives -1
                // (red), today 0 (orange), tomorrow 1 (yellow), and in 4 days green.
                var diff = (DueDate.Value.Date - DateTime.Today).Days;
                if (diff < 0) return new SolidColorBrush(Color.FromArgb(180, 200, 50, 50));   // red
                if (diff == 0) return new SolidColorBrush(Color.FromArgb(180, 220, 80, 40)); // orange
                if (diff <= 3) return new SolidColorBrush(Color.FromArgb(140, 210, 170, 0));  // yellow
                return new SolidColorBrush(Color.FromArgb(120, 50, 160, 70));                // green
            }
        }
    }


    /// <summary>
    /// Every setter goes through SetField, so a PropertyChanged event fires only when the new value
    /// differs from the stored one.
    /// </summary>
    public class EmployeeInfo : INotifyPropertyChanged
    {
        private string _name;
        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        private string _position;
        public string Position
        {
            get => _position;
            set => SetField(ref _position, value);
        }

        private string _email;
        public string Email
        {
            get => _email;
            set => SetField(ref _email, value);
        }

        private string _phone;
        public string Phone
        {
            get => _phone;
            set => SetField(ref _phone, value);
        }

        private string _notes;
        public string Notes
        {
            get => _notes;
            set => SetField(ref _notes, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Uses the default equality for T, which for strings compares contents. Returns true only
        /// on a real change, so callers can raise dependent notifications. CallerMemberName
        /// supplies the name of the property whose setter called it.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }

    /// <summary>
    /// A plain record with no change notification. Only Employees, being an observable collection,
    /// reports added and removed items to bindings.
    /// </summary>
    public class CRMListInfo
    {
        public string CompanyName { get; set; }
        public ObservableCollection<EmployeeInfo> Employees { get; set; } = new ObservableCollection<EmployeeInfo>();
        public string MainContact { get; set; }
        public string Notes { get; set; }
        public int Heat { get; set; }            // new
        public DateTime? ContactDate { get; set; }
        public int Status { get; set; } = 0; // default to unknown


        // ★ NEW FIELDS BELOW ★
        public string EmailDomain { get; set; }  // e.g. "example.com.au"
        public string BusinessNumber { get; set; }
        public string ContactNumber { get; set; }
        public string ContactEmail { get; set; }
        public string Street { get; set; }
        public string CityState { get; set; }
        public string Postcode { get; set; }
    }

    /// <summary>
    /// Colours are stored as colour-name strings with defaults, and X and Y as unchecked doubles.
    /// </summary>
    public class JobTaskInfo
    {
        public string Text { get; set; }

        
        public string BackgroundColor { get; set; } = "LightYellow";
        public string ForegroundColor { get; set; } = "Black";
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// Represents one “sub-task” inside a project.
    /// </summary>
    public class SubTaskInfo : INotifyPropertyChanged
    {
        private bool _isDone;
        private string _description;
        private string _scope;
        private int _progress;
        private DateTime? _dueDate;

        public bool IsDone
        {
            get => _isDone;
            set => SetField(ref _isDone, value);
        }

        public string Description
        {
            get => _description;
            set => SetField(ref _description, value);
        }

        public string Scope
        {
            get => _scope;
            set => SetField(ref _scope, value);
        }

        public int Progress
        {
            get => _progress;
            set => SetField(ref _progress, value);
        }

        public DateTime? DueDate
        {
            get => _dueDate;
            set
            {
                // The background notification follows only when SetField reports a real change, so
                // setting the same date raises nothing at all.
                if (SetField(ref _dueDate, value))
                    OnPropertyChanged(nameof(DueDateBackground));
            }
        }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Brush DueDateBackground
        {
            get
            {
                if (!DueDate.HasValue) return System.Windows.Media.Brushes.Transparent;
                // Same thresholds as ProjectListInfo.DueDateBackground: overdue is red, due today
                // orange, within 3 days yellow, later green, and no date transparent.
                var diff = (DueDate.Value.Date - DateTime.Today).Days;
                if (diff < 0) return new SolidColorBrush(Color.FromArgb(180, 200, 50, 50));
                if (diff == 0) return new SolidColorBrush(Color.FromArgb(180, 220, 80, 40));
                if (diff <= 3) return new SolidColorBrush(Color.FromArgb(140, 210, 170, 0));
                return new SolidColorBrush(Color.FromArgb(120, 50, 160, 70));
            }
        }

        // Implement INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }

    /// <summary>
    /// A plain three-field job record with no change notification.
    /// </summary>
    public class MainJobListInfo
    {
        public string JobNumber { get; set; }
        public string JobDescription { get; set; }
        public string JobAssignedTo { get; set; }

    }

  

    /// <summary>
    /// Kind of a TreeNode, set once in its constructor and read-only afterwards.
    /// </summary>
    public enum NodeKind
    {
        Area,
        Scope,
        Standard
    }
}
