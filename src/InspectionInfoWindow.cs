/*
 * Collects inspection details for one job in a WPF dialog and leaves them in public fields, which
 * the code that opened the window reads after it closes. The caller must set jobInfoRefference
 * before the stack panel loads, because its Loaded handler reads the job number and address from
 * it. The submit button fills the department, site contact email and standard email list, sets
 * inspectionToBeMade to true and closes the window. The two drawing buttons each store the string
 * returned by RalreNia.CombinePDFWithStartAtFolder and set a status label.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;

namespace LittleHelper
{
    public partial class InspectionInfoWindow : Window
    {
        public jobInfo jobInfoRefference;
        public String departmentRefference;
        public String templateRefference;
        public String inspectionDrawings;
        public String extraDrawings;
        public List<String> additionalTemplateList = new List<String>();
        /// <summary>
        /// Starts false and becomes true only in Button_Click_1, so closing the window any other
        /// way leaves it false for the caller.
        /// </summary>
        public bool inspectionToBeMade;

        public String siteContactName;
        public String siteContactEmail;
        public String standardContactEmails;

        public InspectionInfoWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            this.inspectionToBeMade = false;
        }

        private void StackPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Throws if the opener did not assign jobInfoRefference before showing the window.
            this.jobAddressTB.Text = this.jobInfoRefference.jobNumberAndJobAddress;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.departmentRefference = "HOUSING";
            this.siteContactEmail = this.ContactEmailTB.Text;
            // The builder name is first worked out from the same job and then passed back in with
            // it to choose the standard email list.
            this.standardContactEmails = RalreNia.GetStandardEmailListForInspection(this.jobInfoRefference, RalreNia.GetBuilderNameFromJobCode(this.jobInfoRefference));

            inspectionToBeMade = true;

            this.Close();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // A null result means no combined PDF was produced, so the label is cleared and the
            // earlier value is replaced with null.
            this.inspectionDrawings = RalreNia.CombinePDFWithStartAtFolder(this.jobInfoRefference);
            if (this.inspectionDrawings != null)
            {
                this.inspecDrawingLoadedTB.Text = "Loaded";
            }
            else
            {
                this.inspecDrawingLoadedTB.Text = "";
            }
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            // A null result clears extraDrawings, but the label keeps whatever text it had before.
            this.extraDrawings = RalreNia.CombinePDFWithStartAtFolder(this.jobInfoRefference);
            if (this.extraDrawings != null)
            {
                this.extraDrawingLoadedTB.Text = "Loaded";
            }
        }
    }
}
