/*
 * Holds one rename row as bindable state; the toolkit's ObservableProperty attribute turns each
 * field into a public property that raises change notifications.
 */
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanriVik.Models;
using LanriVik.Services;

namespace LanriVik.ViewModels
{
    public partial class RenameRow : ObservableObject
    {
        [ObservableProperty] private int _index;
        [ObservableProperty] private string _originalName = "";
        [ObservableProperty] private string _newName = "";
        [ObservableProperty] private string _fullPath = "";
        /// <summary>
        /// Each new row starts with the status Ready.
        /// </summary>
        [ObservableProperty] private string _status = "Ready";
    }
}
