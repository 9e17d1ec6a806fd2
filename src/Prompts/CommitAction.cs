namespace LittleHelper.Prompts
{
    /// <summary>
    /// Plain data holder for one planned file action. Nothing here checks that the paths or flags
    /// agree with each other.
    /// </summary>
    public class CommitAction
    {
        public string DocumentDisplayName { get; set; }
        public CommitActionType ActionType { get; set; }
        public string SourceFilePath { get; set; }
        public string DestFilePath { get; set; }
        public bool WillOverwrite { get; set; }
    }

    public enum CommitActionType
    {
        Copy,
        Delete
    }
}
