namespace PRIVIVAN.AlbeRix.Service
{
    /// <summary>
    /// What an open-file dialog shows.
    /// </summary>
    public class IOServiceOpenFileArg
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }
        public bool Multiselect { get; set; }
    }

    /// <summary>
    /// The files chosen in an open-file dialog.
    /// </summary>
    public class IOServiceOpenFileResult
    {
        public string FileName { get; set; }
        public string[] FileNames { get; set; }
    }

    /// <summary>
    /// What a save-file dialog shows.
    /// </summary>
    public class IOServiceSaveFileArg
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }
        public string DefaultExt { get; set; }
    }

    /// <summary>
    /// The file chosen in a save-file dialog.
    /// </summary>
    public class IOServiceSaveFileResult
    {
        public string FileName { get; set; }
    }
}
