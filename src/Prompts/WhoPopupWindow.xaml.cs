/*
 * Defines a row model that pairs a contact and a category name with To and Cc flags; changes to
 * those flags raise PropertyChanged so that bound controls update.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;

namespace LittleHelper.Prompts
{
    public class WhoContactSendRow : INotifyPropertyChanged
    {
        public WhoContact Contact { get; set; }
        public string CategoryName { get; set; }

        private bool _isTo;
        public bool IsTo
        {
            get { return _isTo; }
            set { _isTo = value; OnPropertyChanged(); }
        }

        private bool _isCc;
        public bool IsCc
        {
            get { return _isCc; }
            set { _isCc = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills n with the calling property's name, so the IsTo setter reports
        /// "IsTo".
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string n = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }
}
