namespace LanriVik.ViewModels
{
    /// <summary>
    /// A saved set of rename rules, stored as JSON in the templates folder.
    /// </summary>
    public class RenameTemplate
    {
        public string Name { get; set; } = "";
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
        public string FindText { get; set; } = "";
        public string ReplaceText { get; set; } = "";
        public int SeqStart { get; set; }
        public int SeqPadding { get; set; }
        /// <summary>
        /// Null in templates saved without a filter; the loader then keeps its default.
        /// </summary>
        public string? FileFilter { get; set; }
    }
}
