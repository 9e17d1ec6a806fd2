/*
 * Collects appointment details in a window and turns them into an Outlook appointment.
 * createBTN_Click reads the date picker and text boxes, builds the subject, gives the item a
 * 30-minute slot from the picked time and shows it in Outlook before closing the window.
 * Button_Click_1 looks up the typed job number and writes the details into JobInfoInput, whose
 * text becomes the appointment body, so its result only reaches the appointment if it runs first.
 * ChangeDepartment stores a folder name derived from the clicked radio button's content.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Office.Interop.Outlook;
using Xceed.Wpf.Toolkit;


namespace LittleHelper.Prompts
{
    /// <summary>
    /// Interaction logic for AddAppointmentPrompt.xaml
    /// </summary>
    public partial class AddAppointmentPrompt : Window

    {
        public string publicFolderNameToSend;
        private jobInfo ji;
        public AddAppointmentPrompt()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();

        }

        private void DateTimeInput_Initialized(object sender, EventArgs e)
        {
            // Seeding the picker with the current time means a fresh window already has a date
            // set, so createBTN_Click proceeds unless the user clears it.
            DateTimeInput.Value = DateTime.Now;
        }

        public void ChangeDepartment(object sender, EventArgs e)
        {
            var department = (sender as RadioButton).Content.ToString();
            publicFolderNameToSend = RalreNia.GetPublicFolderNameFromDepartment(department);
            Console.WriteLine(publicFolderNameToSend);
        }

        private void createBTN_Click(object sender, RoutedEventArgs e)
        {

            // A cleared picker gives null; returning here leaves the window open and guards the
            // Value.Value reads below.
            if (DateTimeInput.Value == null) return;

            var calendarApp = new Microsoft.Office.Interop.Outlook.Application();
            // The subject below formats the time as 12-hour "hh:mm tt", so a 14:05 pick reads
            // "02:05 PM".
            var appointment = (AppointmentItem)calendarApp.CreateItem(OlItemType.olAppointmentItem);
            // The picker's date is known to be set here, as a cleared picker returns above.
            appointment.Subject = "() " + DateTimeInput.Value.Value.ToString("hh:mm tt") +
                                             " (" + ScopeInput.Text + ") " + JobNumberInput.Text
                                             + " (" + System.Environment.UserName + ")"
                                             + " - " + NameInput.Text + " (" + ContactNumberInput.Text + ", "
                                             + ContactAddressInput.Text + ")";


            appointment.Start = DateTimeInput.Value.Value;
            // End is Start plus 30 minutes, so a 9:00 AM pick ends at 9:30 AM.
            appointment.End = appointment.Start.AddMinutes(30);
            appointment.Location = LocationInput.Text;
            appointment.Body = "Appointment for " + JobInfoInput.Text;

            // Only a definite true counts, as IsChecked is a nullable bool; the subject then says
            // Anytime instead of the time, while Start and End keep the picked slot.
            if (AnytimeCB.IsChecked == true)
            {
                appointment.Subject = "() Anytime (" + ScopeInput.Text + ") " + JobNumberInput.Text
                                              + " (" + System.Environment.UserName + ")"
                                              + " - " + NameInput.Text + " (" + ContactNumberInput.Text + ", "
                                              + ContactAddressInput.Text + ")";
            }



            // Display opens the item for the user; nothing here saves or sends it.
            appointment.Display();

            this.Close();

        }

        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {

            ji = await RalreNia.getJobInfoFromJobCode(JobNumberInput.Text);
            // A null lookup leaves JobInfoInput as it was.
            if (ji == null) return;

            JobInfoInput.Text = ji.jobScope + "- " + ji.jobClient;

        }
    }
}
