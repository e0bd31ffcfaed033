/*
 * Provides localized text at run time. A lazily created ResourceManager reads the embedded string
 * table for the chosen culture, and Get and Format fall back to the key itself when a string is
 * missing. Setting CurrentCulture updates the thread and default UI cultures, then raises a static
 * PropertyChanged with a null name so listeners can refresh all text. Each static property below
 * is a thin call to Get with a dotted key.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace LanriVik.Resources;

/// <summary>
/// 运行时可切换的本地化字符串访问器。
/// 它直接读取 .resx 资源，不依赖 x:Static，因此切换语言无需重启。
/// </summary>
public static class Strings
{
    /// <summary>
    /// Created on first access to ResourceManager. The base name has to match the
    /// namespace-qualified name of the embedded resource, or every lookup returns null and falls
    /// back to the key.
    /// </summary>
    private static ResourceManager? _resourceManager;

    public static ResourceManager ResourceManager =>
        _resourceManager ??= new ResourceManager(
            "LanriVik.Resources.Strings",
            typeof(Strings).Assembly);

    /// <summary>
    /// Starts from the UI culture in effect when the class is first used.
    /// </summary>
    private static CultureInfo _currentCulture = CultureInfo.CurrentUICulture;

    public static CultureInfo CurrentCulture
    {
        get => _currentCulture;
        set
        {
            // The field is set before the event is raised, so handlers that read the properties
            // already get the new language.
            _currentCulture = value;
            // This changes only the calling thread's UI culture; DefaultThreadCurrentUICulture
            // covers threads created afterwards that do not set their own.
            Thread.CurrentThread.CurrentUICulture = value;
            CultureInfo.DefaultThreadCurrentUICulture = value;

            // A null property name marks every property as changed; the sender is null because the
            // class is static.
            PropertyChanged?.Invoke(null, new PropertyChangedEventArgs(null));
        }
    }

    /// <summary>
    /// Raised only from the CurrentCulture setter.
    /// </summary>
    public static event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// 获取运行时本地化文本。
    /// </summary>
    public static string Get(string key)
    {
        // Looks up the key for _currentCulture, with ResourceManager's usual fallback through
        // parent cultures to the neutral resources. A key with no entry is returned as is, so a
        // missing "Nav.Help" shows the text "Nav.Help".
        return ResourceManager.GetString(key, _currentCulture) ?? key;
    }

    /// <summary>
    /// 带格式化参数的本地化文本。
    /// </summary>
    public static string Format(string key, params object[] args)
    {
        // Uses the same lookup and key fallback as Get.
        var template = ResourceManager.GetString(key, _currentCulture) ?? key;
        try
        {
            // Example: a template "{0} files" with the argument 12 gives "12 files".
            return string.Format(template, args);
        }
        catch
        {
            // When the placeholders do not match the arguments, string.Format throws
            // FormatException, and the unformatted template is returned instead.
            return template;
        }
    }

    // ========== Navigation ==========
    public static string Nav_ManualSearch => Get("Nav.ManualSearch");
    /// <summary>
    /// Every property below runs Get on each read and caches nothing, so rebinding after a culture
    /// change picks up the new text. Each key is the property name with its underscores replaced by
    /// dots.
    /// </summary>
    public static string Nav_BatchSearch => Get("Nav.BatchSearch");
    public static string Nav_BatchRename => Get("Nav.BatchRename");
    public static string Nav_BatchCopy => Get("Nav.BatchCopy");
    public static string Nav_Settings => Get("Nav.Settings");
    public static string Nav_Help => Get("Nav.Help");

    // ========== Search ==========
    public static string Search_Placeholder => Get("Search.Placeholder");
    public static string Search_Filter => Get("Search.Filter");

    // ========== Results ==========
    public static string Results_Name => Get("Results.Name");
    /// <summary>
    /// Column headers for result lists; they resolve through the same lookup as every other entry.
    /// </summary>
    public static string Results_Path => Get("Results.Path");
    public static string Results_Size => Get("Results.Size");
    public static string Results_ModifiedTime => Get("Results.ModifiedTime");
    public static string Results_FileType => Get("Results.FileType");
    public static string Results_FileCount => Get("Results.FileCount");

    // ========== Status ==========
    public static string Status_Ready => Get("Status.Ready");
    public static string Status_Loading => Get("Status.Loading");
    public static string Status_Scanning => Get("Status.Scanning");
    public static string Status_Searching => Get("Status.Searching");
    public static string Status_IndexNotReady => Get("Status.IndexNotReady");

    // ========== Common ==========
    public static string Common_Files => Get("Common.Files");
    public static string Common_Items => Get("Common.Items");
    public static string Common_Selected => Get("Common.Selected");

    // ========== Context Menu ==========
    public static string Context_Open => Get("Context.Open");
    public static string Context_OpenFolder => Get("Context.OpenFolder");
    public static string Context_CopyPath => Get("Context.CopyPath");
    public static string Context_CopyName => Get("Context.CopyName");
    public static string Context_Delete => Get("Context.Delete");

    // ========== Dialog ==========
    public static string Dialog_Settings_Title => Get("Dialog.Settings.Title");
    /// <summary>
    /// If the resource has no entry, the raw dotted key appears in the dialog text.
    /// </summary>
    public static string Dialog_Settings_ComingSoon => Get("Dialog.Settings.ComingSoon");
    public static string Dialog_Help_Title => Get("Dialog.Help.Title");
    public static string Dialog_Delete_Confirm => Get("Dialog.Delete.Confirm");
    public static string Dialog_Delete_Title => Get("Dialog.Delete.Title");

    // ========== BatchSearch ==========
    public static string Batch_ImportCSV => Get("Batch.ImportCSV");
    public static string Batch_Search => Get("Batch.Search");
    public static string Batch_Export => Get("Batch.Export");
    public static string Batch_Ready => Get("Batch.Ready");
    public static string Batch_Searching => Get("Batch.Searching");

    // ========== BatchRename ==========
    public static string Rename_LoadFiles => Get("Rename.LoadFiles");
    public static string Rename_Rule => Get("Rename.Rule");
    public static string Rename_Find => Get("Rename.Find");
    public static string Rename_Replace => Get("Rename.Replace");
    public static string Rename_Regex => Get("Rename.Regex");
    public static string Rename_Prefix => Get("Rename.Prefix");
    public static string Rename_Suffix => Get("Rename.Suffix");
    public static string Rename_Preview => Get("Rename.Preview");
    public static string Rename_Apply => Get("Rename.Apply");
    public static string Rename_Undo => Get("Rename.Undo");
    public static string Rename_OriginalName => Get("Rename.OriginalName");
    public static string Rename_NewName => Get("Rename.NewName");

    // ========== MainWindow ==========
    public static string Search_Mode_Fuzzy => Get("Search.Mode.Fuzzy");
    public static string Search_Mode_Exact => Get("Search.Mode.Exact");
    public static string Search_Mode_Regex => Get("Search.Mode.Regex");
    public static string Search_MatchCase => Get("Search.MatchCase");
    public static string Search_MatchWholeWord => Get("Search.MatchWholeWord");
    public static string Search_MatchPath => Get("Search.MatchPath");
    public static string Copy_AddFiles => Get("Copy.AddFiles");
    public static string Copy_Clear => Get("Copy.Clear");
    public static string Copy_Destination => Get("Copy.Destination");
    public static string Copy_Browse => Get("Copy.Browse");
    public static string Copy_Execute => Get("Copy.Execute");
    public static string Copy_MoveMode => Get("Copy.MoveMode");
    public static string Copy_Source => Get("Copy.Source");
    public static string Copy_Dest => Get("Copy.Dest");
    public static string Copy_Status => Get("Copy.Status");
    public static string Copy_Error => Get("Copy.Error");
    public static string Status_ScanningDisk => Get("Status.ScanningDisk");
    public static string Status_ReadyCount => Get("Status.ReadyCount");
    public static string Status_SearchCount => Get("Status.SearchCount");
    public static string Status_FilesCount => Get("Status.FilesCount");
    public static string Copy_NoDest => Get("Copy.NoDest");
    public static string Copy_FilesSelected => Get("Copy.FilesSelected");
    public static string Copy_Copied => Get("Copy.Copied");
    public static string Copy_Moved => Get("Copy.Moved");
    public static string Copy_Cleared => Get("Copy.Cleared");
    public static string Error_ScanFailed => Get("Error.ScanFailed");
    public static string Context_SendToCopy => Get("Context.SendToCopy");
    public static string Context_SendToRename => Get("Context.SendToRename");

    // ========== Filter ==========
    public static string Filter_All => Get("Filter.All");
    /// <summary>
    /// Filter labels come from the string table one by one, with no link to the FileType enum
    /// values.
    /// </summary>
    public static string Filter_Folder => Get("Filter.Folder");
    public static string Filter_Pdf => Get("Filter.Pdf");
    public static string Filter_Image => Get("Filter.Image");
    public static string Filter_Video => Get("Filter.Video");
    public static string Filter_Audio => Get("Filter.Audio");
    public static string Filter_Document => Get("Filter.Document");
    public static string Filter_Archive => Get("Filter.Archive");

    // ========== Export ==========
    public static string Results_Export => Get("Results.Export");
    public static string Results_ExportSuccess => Get("Results.ExportSuccess");
    public static string Results_NoResults => Get("Results.NoResults");

    // ========== BatchRename (extra) ==========
    public static string Rename_SelectFiles => Get("Rename.SelectFiles");
}
