/*
 * An observable staff or resource entry with a name, role, type and hourly rate. A daily rate and
 * a combo-box label are derived on read and kept out of JSON.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace LittleHelper.Scripts
{
    public class ResourceRecord : INotifyPropertyChanged
    {
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

        private string _name         = "";
        private string _role         = "";
        private string _resourceType = "";
        private double _hourlyRate;
        /// <summary>
        /// New resources start active.
        /// </summary>
        private bool   _isActive     = true;

        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        public string Role
        {
            get => _role;
            set => SetField(ref _role, value);
        }

        public string ResourceType
        {
            get => _resourceType;
            set => SetField(ref _resourceType, value);
        }

        /// <summary>
        /// HourlyRate drives DailyRate at 7.5 hours a day, so 80 an hour gives 600 a day.
        /// ForecastAllocation uses the same factor for Hours and Fee.
        /// </summary>
        public double HourlyRate
        {
            get => _hourlyRate;
            set => SetField(ref _hourlyRate, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set => SetField(ref _isActive, value);
        }

        /// <summary>Daily rate derived from hourly (7.5 h/day).</summary>
        [JsonIgnore]
        public double DailyRate => HourlyRate * 7.5;

        /// <summary>For display in ComboBox: "Name (Role)" or just "Name".</summary>
        [JsonIgnore]
        public string DisplayLabel =>
            string.IsNullOrWhiteSpace(Role) ? Name : $"{Name}  ({Role})";

        /// <summary>
        /// Controls that show items through ToString get the name, or an empty string when Name is
        /// null.
        /// </summary>
        public override string ToString() => Name ?? "";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        protected bool SetField<T>(ref T field, T value,
            [CallerMemberName] string n = null)
        {
            if (Equals(field, value)) return false;
            field = value; OnPropertyChanged(n); return true;
        }

        /// <summary>
        /// A plain auto-property, so unlike the properties above it raises no PropertyChanged when
        /// set.
        /// </summary>
        public string Email { get; set; } = "";
    }
}
