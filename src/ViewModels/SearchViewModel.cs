/*
 * Holds the search keyword, the selected file and an observable results list for data binding,
 * with the search engine supplied through the constructor; the toolkit generates the Keyword and
 * SelectedFile properties from their fields.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanriVik.Models;
using LanriVik.Services;

namespace LanriVik.ViewModels;

public partial class SearchViewModel : ObservableObject
{
    private readonly ISearchEngine _engine;

    [ObservableProperty]
    private FileItem? _selectedFile;

    [ObservableProperty]
    private string _keyword = string.Empty;

    public ObservableCollection<FileItem> Results { get; } = new();

    public SearchViewModel(ISearchEngine engine) => _engine = engine;

    public void DoSearch() { }
}
