using System.Windows;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Centralised feature-gate checks. All UI enforcement should call these
    /// helpers rather than reading App.IsPaid directly so that the logic is
    /// consistent and easy to update.
    /// </summary>
    public static class FeatureGate
    {
        /// <summary>
        /// These three limits apply only to unpaid users; paid users have no cap.
        /// </summary>
        public const int FreeTimesheetEntriesPerWeek = 3;
        public const int FreeProjectEntries          = 3;
        public const int FreeCrmEntries              = 3;

        // ── Plan shorthand ───────────────────────────────────────────────────

        public static bool IsPaid => App.IsPaid;

        // ── Feature checks ───────────────────────────────────────────────────

        /// <summary>Reference Library is a Pro-only feature.</summary>
        public static bool CanUseRefLib => IsPaid;

        /// <summary>Phone lookup integrations are Pro-only.</summary>
        public static bool CanUsePhone => IsPaid;

        /// <summary>Email lookup integrations are Pro-only.</summary>
        public static bool CanUseEmail => IsPaid;

        /// <summary>Extras are Pro-only.</summary>
        public static bool CanUseExtras => IsPaid;

        /// <summary>
        /// Returns true if the user may add another entry to a timesheet week
        /// that already contains <paramref name="currentWeekCount"/> entries.
        /// </summary>
        public static bool CanAddTimesheetEntry(int currentWeekCount) =>
            IsPaid || currentWeekCount < FreeTimesheetEntriesPerWeek;

        /// <summary>
        /// Returns true if the user may add another project to the list
        /// already containing <paramref name="currentCount"/> projects.
        /// </summary>
        public static bool CanAddProject(int currentCount) =>
            IsPaid || currentCount < FreeProjectEntries;

        /// <summary>
        /// Returns true if the user may add another CRM entry to a list
        /// already containing <paramref name="currentCount"/> items.
        /// </summary>
        public static bool CanAddCrmEntry(int currentCount) =>
            IsPaid || currentCount < FreeCrmEntries;

        // ── Prompt helpers ───────────────────────────────────────────────────

        public static void ShowUpgradePrompt(string featureDescription)
        {
            // Blocks until the user closes the box, so it must be called on the UI thread.
            MessageBox.Show(
                $"{featureDescription} is available on Little Helper Pro.\n\n" +
                "Visit the Account tab to upgrade your plan to unlock all features.",
                "Upgrade to Pro",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
