/*
 * Shows the terms of service in a dialog and makes acceptance depend on scrolling. The text is put
 * into a text block at construction. The scroll handler enables the accept button once the viewer
 * is within 5 pixels of the bottom. The accept and decline buttons close the window with
 * DialogResult true or false for the caller of ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LittleHelper.Prompts
{
    public partial class TermsWindow : Window
    {
        /// <summary>
        /// Being public and static, the text can be read without creating a window. Lines are
        /// joined with CRLF pairs, and an empty CRLF line separates paragraphs and list blocks.
        /// </summary>
        public static readonly string TermsOfServiceText =
            "LITTLE HELPER — TERMS OF SERVICE\r\n" +
            "\r\n" +
            "Last updated: 1 January 2025\r\n" +
            "\r\n" +
            "These Terms of Service (\"Terms\") govern your access to and use of Little Helper, " +
            "including our website, applications, services, and related software (collectively, the " +
            "\"Service\").\r\n" +
            "\r\n" +
            "By creating an account, purchasing a subscription, or using the Service, you agree to " +
            "be bound by these Terms. If you do not agree, you must not use the Service.\r\n" +
            "\r\n" +
            "1. DEFINITIONS\r\n" +
            "\r\n" +
            "Service means the Little Helper software, website, and related services.\r\n" +
            "User, you, or your means the individual or entity using the Service.\r\n" +
            "We, us, or our means the developer of Little Helper.\r\n" +
            "\r\n" +
            "2. ELIGIBILITY AND BUSINESS USE\r\n" +
            "\r\n" +
            "You must be at least 18 years old and capable of entering a legally binding agreement.\r\n" +
            "\r\n" +
            "The Service is intended for business and professional use. You agree to use the " +
            "Service only for lawful purposes.\r\n" +
            "\r\n" +
            "3. ACCOUNTS AND SECURITY\r\n" +
            "\r\n" +
            "You are responsible for:\r\n" +
            "\r\n" +
            "• maintaining the confidentiality of account credentials\r\n" +
            "• all activity occurring under your account\r\n" +
            "• ensuring your contact and billing details remain accurate\r\n" +
            "\r\n" +
            "You must notify us immediately of any unauthorised use of your account.\r\n" +
            "\r\n" +
            "We may suspend accounts that present a security risk.\r\n" +
            "\r\n" +
            "4. SUBSCRIPTIONS AND PAYMENT\r\n" +
            "\r\n" +
            "Some features require a paid subscription.\r\n" +
            "\r\n" +
            "By purchasing a subscription, you agree that:\r\n" +
            "\r\n" +
            "• fees are billed in advance (monthly or annually)\r\n" +
            "• subscriptions automatically renew unless cancelled before renewal\r\n" +
            "• you authorise us to charge your payment method for recurring fees\r\n" +
            "\r\n" +
            "Fees are non-refundable except where required by law.\r\n" +
            "\r\n" +
            "We may change pricing by providing reasonable notice before the next billing cycle.\r\n" +
            "\r\n" +
            "5. CANCELLATION\r\n" +
            "\r\n" +
            "You may cancel your subscription at any time.\r\n" +
            "Cancellation takes effect at the end of the current billing period.\r\n" +
            "\r\n" +
            "You will retain access until the paid period expires.\r\n" +
            "\r\n" +
            "6. ACCEPTABLE USE\r\n" +
            "\r\n" +
            "You must not use the Service to:\r\n" +
            "\r\n" +
            "• break any law or regulation\r\n" +
            "• infringe intellectual-property rights\r\n" +
            "• transmit malware or harmful code\r\n" +
            "• attempt unauthorised access to systems or data\r\n" +
            "• interfere with the operation or security of the Service\r\n" +
            "• resell or provide the Service to third parties without permission\r\n" +
            "\r\n" +
            "We may suspend or terminate accounts that violate this section.\r\n" +
            "\r\n" +
            "7. USER DATA\r\n" +
            "\r\n" +
            "You retain ownership of data you input into the Service (\"User Data\").\r\n" +
            "\r\n" +
            "You grant us a limited licence to host, process, and use User Data solely to " +
            "provide and improve the Service.\r\n" +
            "\r\n" +
            "You are responsible for maintaining backups of your User Data.\r\n" +
            "We are not responsible for loss or corruption of data.\r\n" +
            "\r\n" +
            "8. PRIVACY\r\n" +
            "\r\n" +
            "Use of the Service is also governed by our Privacy Policy, which forms part of these Terms.\r\n" +
            "\r\n" +
            "9. INTELLECTUAL PROPERTY\r\n" +
            "\r\n" +
            "All rights, title, and interest in the Service remain our exclusive property.\r\n" +
            "\r\n" +
            "These Terms do not grant you ownership of the Service or any intellectual property.\r\n" +
            "\r\n" +
            "10. THIRD-PARTY SERVICES\r\n" +
            "\r\n" +
            "The Service may integrate with third-party services.\r\n" +
            "We are not responsible for third-party services or their availability.\r\n" +
            "\r\n" +
            "Your use of third-party services is governed by their terms.\r\n" +
            "\r\n" +
            "11. AUSTRALIAN CONSUMER LAW\r\n" +
            "\r\n" +
            "Nothing in these Terms excludes or limits rights under the Australian Consumer Law " +
            "or any other rights that cannot be excluded.\r\n" +
            "\r\n" +
            "Where liability cannot be excluded, our liability is limited to the resupply of " +
            "the Service or the cost of resupply.\r\n" +
            "\r\n" +
            "12. DISCLAIMER\r\n" +
            "\r\n" +
            "To the maximum extent permitted by law, the Service is provided \"as is\" and " +
            "\"as available\" without warranties of any kind.\r\n" +
            "\r\n" +
            "We do not guarantee uninterrupted or error-free operation.\r\n" +
            "\r\n" +
            "13. LIMITATION OF LIABILITY\r\n" +
            "\r\n" +
            "To the maximum extent permitted by law:\r\n" +
            "\r\n" +
            "We are not liable for any indirect, incidental, special, or consequential loss, " +
            "including loss of profits, revenue, or data.\r\n" +
            "\r\n" +
            "Our total liability arising out of the Service is limited to the amount paid by you " +
            "in the previous 12 months.\r\n" +
            "\r\n" +
            "14. SUSPENSION AND TERMINATION\r\n" +
            "\r\n" +
            "We may suspend or terminate access immediately if:\r\n" +
            "\r\n" +
            "• you breach these Terms\r\n" +
            "• payment is overdue\r\n" +
            "• your use poses security or legal risk\r\n" +
            "\r\n" +
            "Upon termination, your right to use the Service ceases immediately.\r\n" +
            "\r\n" +
            "15. CHANGES TO THE SERVICE\r\n" +
            "\r\n" +
            "We may modify, update, or discontinue features at any time.\r\n" +
            "\r\n" +
            "We will provide reasonable notice where changes materially affect users.\r\n" +
            "\r\n" +
            "16. CHANGES TO THESE TERMS\r\n" +
            "\r\n" +
            "We may update these Terms by providing reasonable notice via the Service or email.\r\n" +
            "Continued use after the effective date constitutes acceptance.\r\n" +
            "\r\n" +
            "17. GOVERNING LAW\r\n" +
            "\r\n" +
            "These Terms are governed by the laws of Queensland, Australia.\r\n" +
            "You submit to the exclusive jurisdiction of the courts of Queensland.\r\n" +
            "\r\n" +
            "18. CONTACT\r\n" +
            "\r\n" +
            "Questions about these Terms:\r\n" +
            "support@littlehelper.example";

        public TermsWindow()
        {
            InitializeComponent();
            // Assigned in code after InitializeComponent, because the named text block exists only
            // once the XAML has been loaded.
            ToSText.Text = TermsOfServiceText;
        }

        private void ToSScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The cast assumes this handler is attached only to a ScrollViewer; any other sender
            // throws InvalidCastException.
            var sv = (ScrollViewer)sender;
            // The 5-pixel tolerance accepts offsets just short of the end. For example, with a
            // ScrollableHeight of 1200, any offset of 1195 or more counts as read. When the
            // content fits without scrolling, ScrollableHeight is 0, and any ScrollChanged event
            // passes the test.
            if (sv.VerticalOffset >= sv.ScrollableHeight - 5)
            {
                // Nothing turns these back, so scrolling up after reaching the bottom keeps the
                // button enabled and the hint green.
                AcceptButton.IsEnabled = true;
                ScrollHintText.Text       = "✓  You have read the Terms of Service";
                ScrollHintText.Foreground = Brushes.Green;
            }
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult can be set only on a window opened with ShowDialog; on a window opened
            // with Show, WPF throws InvalidOperationException.
            DialogResult = true;
            Close();
        }

        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller the terms were declined. Closing through the title bar
            // without either button also makes ShowDialog return false.
            DialogResult = false;
            Close();
        }
    }
}
