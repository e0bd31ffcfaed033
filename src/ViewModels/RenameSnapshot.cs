namespace LanriVik.ViewModels
{
    /// <summary>
    /// One file of an executed rename, kept so that Undo can move it back.
    /// </summary>
    public class RenameSnapshot
    {
        public string OriginalPath { get; set; } = "";
        public string OriginalName { get; set; } = "";
        public string NewPath { get; set; } = "";
    }
}
