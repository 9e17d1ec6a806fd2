/*
 * Observable records for a company and its contacts, kept in plain fields whose setters all go
 * through SetField so bound views hear each real change. ContactRecord refers to its company only
 * through the CompanyId string, which is meant to hold a CompanyRecord.Id.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace LittleHelper.Scripts
{
    public class CompanyRecord : INotifyPropertyChanged
    {
        /// <summary>
        /// Each new instance gets a fresh GUID in the 32-hex-digit "N" form without hyphens. When a
        /// saved record is read from JSON that holds an Id, the public setter replaces it.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

        private string _name        = "";
        private string _abn         = "";
        private string _phone       = "";
        private string _email       = "";
        private string _emailDomain = "";
        private string _address     = "";
        private string _notes       = "";
        private int    _crmStatus;

        public string Name        { get => _name;        set => SetField(ref _name, value); }
        public string Abn         { get => _abn;         set => SetField(ref _abn, value); }
        public string Phone       { get => _phone;       set => SetField(ref _phone, value); }
        public string Email       { get => _email;       set => SetField(ref _email, value); }
        public string EmailDomain { get => _emailDomain; set => SetField(ref _emailDomain, value); }
        public string Address     { get => _address;     set => SetField(ref _address, value); }
        public string Notes       { get => _notes;       set => SetField(ref _notes, value); }
        public int    CrmStatus   { get => _crmStatus;   set => SetField(ref _crmStatus, value); }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills n with the calling property's name, so setters need not pass it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        protected bool SetField<T>(ref T field, T value,
            [CallerMemberName] string n = null)
        {
            // object.Equals treats two nulls as equal and compares strings by value, so assigning
            // an unchanged value returns false and raises no PropertyChanged.
            if (Equals(field, value)) return false;
            field = value; OnPropertyChanged(n); return true;
        }
    }

    public class ContactRecord : INotifyPropertyChanged
    {
        public string Id        { get; set; } = System.Guid.NewGuid().ToString("N");
        /// <summary>
        /// Empty until assigned; nothing here checks that it matches an existing company.
        /// </summary>
        public string CompanyId { get; set; } = "";

        private string _name  = "";
        private string _email = "";
        private string _phone = "";
        private string _notes = "";

        public string Name  { get => _name;  set => SetField(ref _name,  value); }
        public string Email { get => _email; set => SetField(ref _email, value); }
        public string Phone { get => _phone; set => SetField(ref _phone, value); }
        public string Notes { get => _notes; set => SetField(ref _notes, value); }

        /// <summary>
        /// Computed on each read and left out of JSON. An empty or whitespace-only email gives the
        /// bare name; otherwise it gives the name, two spaces and the email in brackets.
        /// </summary>
        [JsonIgnore]
        public string DisplayLabel =>
            string.IsNullOrWhiteSpace(Email) ? Name : $"{Name}  ({Email})";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        protected bool SetField<T>(ref T field, T value,
            [CallerMemberName] string n = null)
        {
            if (Equals(field, value)) return false;
            field = value; OnPropertyChanged(n); return true;
        }
    }
}
