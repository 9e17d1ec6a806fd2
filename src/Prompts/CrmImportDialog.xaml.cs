/*
 * Shows a WPF dialog that reads an Outlook mail item's sender and To/CC recipients, resolves each
 * to an SMTP address, and groups the contacts not yet in the CRM by email domain so the user can
 * pick which to import. The constructor fills the header text and works out which domains count as
 * internal, then BuildGroups fills the shared _groups collection. The ItemsControl displays that
 * collection, and CompanyGroups exposes it to the caller once the dialog closes.
 * WireCheckboxListeners must run after every rebuild, because each rebuild creates new candidate
 * objects whose selection changes drive RefreshSummary. Toggling the internal checkbox clears and
 * rebuilds everything, while Import and Cancel only set DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LittleHelper.Prompts

{
    // Lets the user review the contacts on an email, filter them, and optionally
    // add the ones the CRM doesn't know yet in one step.
    public partial class CrmImportDialog : Window
    {
        /// <summary>
        /// Never null after construction, because a null argument becomes an empty sequence;
        /// BuildGroups reads it for known employee emails and known company domains.
        /// </summary>
        private readonly IEnumerable<CRMListInfo> _existingCrm;
        private readonly Microsoft.Office.Interop.Outlook.MailItem _mail;
        private readonly ObservableCollection<CrmCompanyGroup> _groups = new ObservableCollection<CrmCompanyGroup>();
        /// <summary>
        /// Filled once in the constructor and never changed afterwards; BuildGroups uses it to hide
        /// colleagues unless the internal checkbox is ticked.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _internalDomains = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public CrmImportDialog(Microsoft.Office.Interop.Outlook.MailItem mail, System.Collections.Generic.IEnumerable<CRMListInfo> existingCrm)
        {

            InitializeComponent();

            _mail = mail;
            _existingCrm = existingCrm ?? Enumerable.Empty<CRMListInfo>();

            // If any header property read throws, the subject shows the error text and the rest of
            // the block is skipped, so _internalDomains can stay empty and no contact is then
            // filtered as internal.
            try
            {
                txtSubject.Text = mail.Subject;
                txtFrom.Text = $"{mail.SenderName}  <{mail.SenderEmailAddress}>";
                // Formats as day, short month, year, then 12-hour time, e.g. "05 Mar 2024  2:07
                // PM".
                txtSent.Text = mail.SentOn.ToString("dd MMM yyyy  h:mm tt");

                // Internal detection: Exchange DN recipients reveal the org domain directly.
                bool hasExchangeDn = false;
                foreach (Microsoft.Office.Interop.Outlook.Recipient r in mail.Recipients)
                {
                    try
                    {
                        string addr = r.Address ?? "";
                        // Addresses starting "/O=" or "EX:" are Exchange distinguished names
                        // rather than SMTP, so a resolvable one marks its SMTP domain as the
                        // organisation's own.
                        if (addr.StartsWith("/O=", StringComparison.OrdinalIgnoreCase) ||
                            addr.StartsWith("EX:", StringComparison.OrdinalIgnoreCase))
                        {
                            string smtp = GetSmtpAddress(r);
                            if (!string.IsNullOrWhiteSpace(smtp))
                            {
                                string d = ExtractDomain(smtp);
                                if (!string.IsNullOrWhiteSpace(d))
                                {
                                    _internalDomains.Add(d);
                                    hasExchangeDn = true;
                                }
                            }
                        }
                    }
                    catch { }
                }

                // Non-Exchange fallback: use the user's own email address.
                if (!hasExchangeDn)
                {
                    // Runs only when no recipient was an Exchange DN; a missing preferences object
                    // or address yields "" from ExtractDomain, and nothing is added.
                    try
                    {
                        string myDomain = ExtractDomain(App._UserPreferences?.EmailAddress ?? "");
                        if (!string.IsNullOrWhiteSpace(myDomain))
                            _internalDomains.Add(myDomain);
                    }
                    catch { }
                }
            }
            catch
            {
                txtSubject.Text = "Could not read email details.";
            }

            // Order matters: groups must exist before binding, listeners are attached to the
            // freshly built candidates, and RefreshSummary runs last so Import starts disabled
            // when nothing is selected.
            BuildGroups(_mail);
            icCompanyGroups.ItemsSource = _groups;
            RefreshEmptyState();
            WireCheckboxListeners();
            RefreshSummary();
        }

        private void chkIncludeInternal_Changed(object sender, RoutedEventArgs e)
        {
            // Clearing first is required because BuildGroups only appends; without it every toggle
            // would duplicate all groups.
            _groups.Clear();
            BuildGroups(_mail);

            // Rebind so the ItemsControl picks up the replaced ObservableCollection contents.
            icCompanyGroups.ItemsSource = null;
            icCompanyGroups.ItemsSource = _groups;

            RefreshEmptyState();
            WireCheckboxListeners();
            RefreshSummary();
        }

        private void RefreshEmptyState()
        {
            // A group can survive with zero contacts when all of its people are already in the
            // CRM, so the check looks at contacts and not just at the group count.
            bool isEmpty = _groups.Count == 0 || _groups.All(g => g.Contacts.Count == 0);
            emptyState.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
        }

        private void WireCheckboxListeners()
        {
            foreach (CrmCompanyGroup group in _groups)
            {
                foreach (CrmContactCandidate contact in group.Contacts)
                {
                    // One handler per candidate, so any selection change anywhere, including
                    // Select All and Select None, updates the summary and the Import button.
                    contact.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == nameof(CrmContactCandidate.IsSelected))
                            RefreshSummary();
                    };
                }
            }
        }

        // Groups recipients by email domain. A domain is matched when an existing CRM
        // entry has that email domain; contacts whose email is already in the CRM are skipped.
        private void BuildGroups(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            // Read at build time, so the constructor's build uses the checkbox's initial XAML
            // state.
            bool includeInternal = chkIncludeInternal.IsChecked == true;

            // Walk recipients and resolve SMTP addresses.
            List<CrmContactCandidate> allCandidates = new List<CrmContactCandidate>();
            // Keys are lower-cased addresses. The sender is added before the recipient walk, so an
            // address that is also in To/CC keeps Source "From" and stays exempt from internal
            // filtering.
            HashSet<string> seenAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Add the sender from MailItem properties (more reliable than recipient walk).
            try
            {
                string senderSmtp = ResolveSenderSmtp(mail);
                if (!string.IsNullOrWhiteSpace(senderSmtp) && senderSmtp.Contains("@"))
                {
                    string addrKey = senderSmtp.ToLowerInvariant();
                    if (seenAddresses.Add(addrKey))
                    {
                        string displayName = mail.SenderName ?? "";
                        if (displayName.Contains("@") || string.IsNullOrWhiteSpace(displayName))
                            displayName = LocalPartToName(ExtractLocalPart(senderSmtp));
                        allCandidates.Add(new CrmContactCandidate
                        {
                            Name = displayName.Trim(),
                            Position = "",
                            Email = senderSmtp,
                            Source = "From"
                        });
                    }
                }
            }
            catch { }

            foreach (Microsoft.Office.Interop.Outlook.Recipient r in mail.Recipients)
            {
                try
                {
                    // Only To and CC recipients are considered; BCC and any other type is skipped.
                    int type = r.Type;
                    if (type != (int)Microsoft.Office.Interop.Outlook.OlMailRecipientType.olTo &&
                        type != (int)Microsoft.Office.Interop.Outlook.OlMailRecipientType.olCC)
                        continue;

                    string smtp = GetSmtpAddress(r);
                    // GetSmtpAddress can return null, which is skipped, or an unresolved DN
                    // string, which is kept and later groups under an empty domain, since
                    // ExtractDomain finds no '@'.
                    if (string.IsNullOrWhiteSpace(smtp)) continue;

                    string addrKey = smtp.ToLowerInvariant();
                    // HashSet.Add returns false for an address already seen, whether from the
                    // sender or an earlier recipient.
                    if (!seenAddresses.Add(addrKey)) continue;

                    string source = type == (int)Microsoft.Office.Interop.Outlook.OlMailRecipientType.olCC ? "CC" : "To";
                    string displayName = r.Name ?? "";
                    // If display name is an email address, derive a readable name from local part.
                    if (displayName.Contains("@") || string.IsNullOrWhiteSpace(displayName))
                    {
                        displayName = LocalPartToName(ExtractLocalPart(smtp));
                    }

                    allCandidates.Add(new CrmContactCandidate
                    {
                        Name = displayName.Trim(),
                        Position = "",
                        Email = smtp,
                        Source = source
                    });
                }
                catch { }
            }

            // Filter out internal domains unless the user explicitly opts in. The sender is
            // never filtered.
            List<CrmContactCandidate> eligible = includeInternal
                ? allCandidates
                : allCandidates.Where(c => c.Source == "From" || !_internalDomains.Contains(ExtractDomain(c.Email))).ToList();

            // Index existing CRM employees by email, and record which domains exist.
            HashSet<string> knownEmails = new HashSet<string>(
                _existingCrm.SelectMany(c => c.Employees ?? Enumerable.Empty<EmployeeInfo>())
                    .Select(e => (e.Email ?? "").Trim().ToLowerInvariant())
                    .Where(e => e.Contains("@")),
                StringComparer.OrdinalIgnoreCase);

            // Only the first CRM entry for a given domain is kept, and entries with a blank domain
            // are ignored, so a domain always maps to one company.
            Dictionary<string, CRMListInfo> knownDomains = new Dictionary<string, CRMListInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (CRMListInfo entry in _existingCrm)
            {
                string d = (entry.EmailDomain ?? "").Trim().ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(d) && !knownDomains.ContainsKey(d))
                    knownDomains[d] = entry;
            }

            // Group by domain and build company groups.
            var byDomain = eligible
                .GroupBy(c => ExtractDomain(c.Email), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key);

            // Groups appear alphabetically by domain, and each group's contacts alphabetically by
            // name.
            foreach (var domainGroup in byDomain)
            {
                string domain = domainGroup.Key;
                // mc is null when the domain is unknown, but it is only read when isMatched is
                // true; unknown domains get a name derived by DomainToCompanyName.
                bool isMatched = knownDomains.TryGetValue(domain, out CRMListInfo mc);

                CrmCompanyGroup group = new CrmCompanyGroup
                {
                    Domain = domain,
                    IsMatched = isMatched,
                    CompanyName = isMatched ? mc.CompanyName : DomainToCompanyName(domain)
                };

                // Contacts whose email matches a known employee are dropped here, after grouping,
                // so a matched company can end up with an empty contact list.
                foreach (CrmContactCandidate c in domainGroup.OrderBy(c => c.Name))
                {
                    // Skip contacts that are already in CRM (by email).
                    if (knownEmails.Contains(c.Email.ToLowerInvariant()))
                        continue;
                    group.Contacts.Add(c);
                }

                // Every domain group is added even when empty; RefreshEmptyState treats a list of
                // only empty groups as empty.
                _groups.Add(group);
            }
        }

        // ── Address resolution helpers ────────────────────────────────────────

        // Returns the sender's SMTP address, falling back through MAPI properties and
        // the transport headers when the address isn't already SMTP.
        private static string ResolveSenderSmtp(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            // Tried in order: the raw sender address, two MAPI properties, then the From line of
            // the transport headers; each property step swallows its own failure and falls through
            // to the next.
            string raw = mail.SenderEmailAddress ?? "";

            // Already SMTP.
            if (!string.IsNullOrWhiteSpace(raw) &&
                !raw.StartsWith("/O=", StringComparison.OrdinalIgnoreCase) &&
                !raw.StartsWith("EX:", StringComparison.OrdinalIgnoreCase) &&
                raw.Contains("@"))
                return raw.Trim();

            // Try sender SMTP MAPI property.
            try
            {
                const string PR_SENDER_SMTP = "http://schemas.microsoft.com/mapi/proptag/0x5D01001E";
                // The type pattern rejects non-string results, and only values containing '@'
                // count as SMTP.
                if (mail.PropertyAccessor.GetProperty(PR_SENDER_SMTP) is string s && !string.IsNullOrWhiteSpace(s) && s.Contains("@"))
                    return s.Trim();
            }
            catch { }

            // Try SMTP address MAPI property.
            try
            {
                const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
                if (mail.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS) is string s && !string.IsNullOrWhiteSpace(s) && s.Contains("@"))
                    return s.Trim();
            }
            catch { }

            // Try parsing the From header out of the transport message headers.
            try
            {
                const string PR_TRANSPORT_MESSAGE_HEADERS = "http://schemas.microsoft.com/mapi/proptag/0x007D001E";
                string transportHeaders = mail.PropertyAccessor.GetProperty(PR_TRANSPORT_MESSAGE_HEADERS) as string ?? "";
                // Pattern: "From: Name <email@domain.tld>" or bare email
                var match = System.Text.RegularExpressions.Regex.Match(transportHeaders,
                    @"^From:\s*.*?<?([A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,})>?",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
                if (match.Success)
                    return match.Groups[1].Value.Trim();
            }
            catch { }

            // Can return "" or an Exchange DN; BuildGroups only accepts the result when it
            // contains '@'.
            return raw;
        }

        // Returns the SMTP address for a recipient, resolving Exchange DNs via several fallbacks.
        private static string GetSmtpAddress(Microsoft.Office.Interop.Outlook.Recipient recipient)
        {
            // Address can be null; IsNullOrWhiteSpace guards the string checks, and null falls
            // through to the property lookups.
            string raw = recipient.Address;
            if (!string.IsNullOrWhiteSpace(raw) &&
                !raw.StartsWith("/O=", StringComparison.OrdinalIgnoreCase) &&
                !raw.StartsWith("EX:", StringComparison.OrdinalIgnoreCase) &&
                raw.Contains("@"))
                return raw.Trim();

            // Try the SMTP address MAPI property (PR_SMTP_ADDRESS).
            try
            {
                const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
                if (recipient.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS) is string s && !string.IsNullOrWhiteSpace(s) && s.Contains("@"))
                    return s.Trim();
            }
            catch { }

            // Try PR_EMAIL_ADDRESS MAPI property (secondary).
            try
            {
                const string PR_EMAIL_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x3003001E";
                if (recipient.PropertyAccessor.GetProperty(PR_EMAIL_ADDRESS) is string s && !string.IsNullOrWhiteSpace(s) && s.Contains("@"))
                    return s.Trim();
            }
            catch { }

            // Try AddressEntry.GetExchangeUser as a last resort.
            try
            {
                // GetExchangeUser returns null for entries that are not Exchange users, so that
                // case falls through to returning the raw address.
                Microsoft.Office.Interop.Outlook.AddressEntry entry = recipient.AddressEntry;
                if (entry != null)
                {
                    Microsoft.Office.Interop.Outlook.ExchangeUser exUser = entry.GetExchangeUser();
                    if (exUser != null && !string.IsNullOrWhiteSpace(exUser.PrimarySmtpAddress))
                        return exUser.PrimarySmtpAddress.Trim();
                }
            }
            catch { }

            // Return raw — will display as a GAL address the user can see in the list.
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }

        // ── String helpers ────────────────────────────────────────────────────

        private static string ExtractDomain(string email)
        {
            int at = email?.IndexOf('@') ?? -1;
            return at >= 0 && at < email.Length - 1 ? email.Substring(at + 1).ToLowerInvariant() : "";
        }

        private static string ExtractLocalPart(string email)
        {
            int at = email?.IndexOf('@') ?? -1;
            // Only a '@' after the first character splits, so "@x" and "bob" come back unchanged
            // and null becomes "".
            return at > 0 ? email.Substring(0, at) : email ?? "";
        }

        // Converts "john.smith" or "j_smith" to "John Smith"
        private static string LocalPartToName(string localPart)
        {
            if (string.IsNullOrWhiteSpace(localPart)) return localPart;
            // Dots, underscores and hyphens all separate words, e.g. "mary-ann_lee" becomes "Mary
            // Ann Lee"; each word is capitalised and the rest lower-cased.
            string[] parts = localPart.Split(new[] { '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts.Select(p =>
                p.Length == 0 ? "" : char.ToUpper(p[0]) + p.Substring(1).ToLower()));
        }

        // Derives a readable company name from an email domain as a placeholder for new companies.
        // e.g. "northwind.com.au" → "Northwind"
        private static string DomainToCompanyName(string domain)
        {
            // Null or blank domains, including the "" group of unresolved addresses, are returned
            // as-is.
            if (string.IsNullOrWhiteSpace(domain)) return domain;

            // Skip well-known TLD labels
            HashSet<string> tldNoise = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "com", "net", "org", "edu", "gov", "au", "uk", "co", "nz", "io"
            };

            // The first non-noise label wins even if it is a subdomain, e.g. "mail.contoso.co.uk"
            // gives "Mail"; if every label is noise, as in "co.uk", the first label is used,
            // giving "Co".
            string[] labels = domain.Split('.');
            // Take the first label that isn't TLD noise
            string meaningful = labels.FirstOrDefault(s => !tldNoise.Contains(s)) ?? labels[0];
            // An empty chosen label, such as from a domain beginning with '.', returns the whole
            // domain unchanged.
            return meaningful.Length == 0 ? domain : char.ToUpper(meaningful[0]) + meaningful.Substring(1).ToLower();
        }

        // ── Summary ───────────────────────────────────────────────────────────

        private void RefreshSummary()
        {
            // Both counts cover only contacts still shown, so candidates already known to the CRM
            // are excluded from the total.
            int selected = _groups.SelectMany(g => g.Contacts).Count(c => c.IsSelected);
            int total = _groups.SelectMany(g => g.Contacts).Count();

            // The plural follows the total, e.g. "1 of 3 new contacts selected".
            txtSelectionSummary.Text = selected == 0
                ? "No contacts selected"
                : $"{selected} of {total} new contact{(total == 1 ? "" : "s")} selected";

            // Import is possible only with at least one selection.
            btnImport.IsEnabled = selected > 0;
        }

        private void btnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // No explicit RefreshSummary here; the summary updates through the IsSelected
            // PropertyChanged handlers attached in WireCheckboxListeners.
            foreach (CrmCompanyGroup g in _groups)
                foreach (CrmContactCandidate c in g.Contacts)
                    c.IsSelected = true;
        }

        private void btnSelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (CrmCompanyGroup g in _groups)
                foreach (CrmContactCandidate c in g.Contacts)
                    c.IsSelected = false;
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog; the caller then reads
            // CompanyGroups and picks the selected contacts.
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so only left-button presses start a
            // drag of the window.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        /// <summary>
        /// Returns the live collection, which a rebuild clears and refills, so a caller should read
        /// it after the dialog has closed.
        /// </summary>
        public IReadOnlyList<CrmCompanyGroup> CompanyGroups => _groups;
    }
}
