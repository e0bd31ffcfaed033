/*
 * Code-behind for the batch rename view, which works on a BatchRenameViewModel held in
 * DataContext. It expands and collapses the rules panel and passes the chosen template string to
 * the view model's ApplyPreset. A placeholder over the template box stays visible while nothing is
 * selected; it is updated on Loaded and after every selection change. The clear button resets the
 * view model's inputs and rows, then clears the template selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanriVik.Resources;
using LanriVik.ViewModels;

namespace LanriVik.Views;

public partial class BatchRenameView : System.Windows.Controls.UserControl
{
    public BatchRenameView()
    {
        InitializeComponent();
        // Sets the placeholder's first state once the control is loaded.
        Loaded += (_, _) => UpdateTemplatePlaceholder();
    }

    private void ToggleRulesPanel(object sender, MouseButtonEventArgs e)
    {
        if (RulesPanel.Visibility == Visibility.Collapsed)
        {
            RulesPanel.Visibility = Visibility.Visible;
            // The arrow glyph tracks the panel state: down when expanded, right when collapsed.
            RulesToggleIcon.Text = "▼";
        }
        else
        {
            RulesPanel.Visibility = Visibility.Collapsed;
            RulesToggleIcon.Text = "▶";
        }
    }

    private void TemplateSelect_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The preset is applied only when the item is a string; a cleared selection (index -1)
        // leaves SelectedItem null, so only the placeholder is updated.
        if (DataContext is BatchRenameViewModel vm &&
            TemplateSelect.SelectedItem is string preset)
        {
            vm.ApplyPreset(preset);
        }
        UpdateTemplatePlaceholder();
    }

    private void UpdateTemplatePlaceholder()
    {
        // SelectedIndex is -1 when nothing is chosen, which makes the placeholder visible.
        TemplatePlaceholder.Visibility = TemplateSelect.SelectedIndex >= 0
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ClearRename_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is BatchRenameViewModel vm)
        {
            // Does nothing unless DataContext holds a BatchRenameViewModel.
            vm.Rows.Clear();
            vm.Prefix = "";
            vm.Suffix = "";
            vm.FindText = "";
            vm.ReplaceText = "";
            vm.SeqStart = 0;
            vm.SeqPadding = 0;
            vm.SourcePath = "";
            vm.StatusText = Strings.Get("Rename.Cleared");
            vm.HasFiles = false;
            // If a template was selected, this raises SelectionChanged; the handler skips
            // ApplyPreset because the item is now null.
            TemplateSelect.SelectedIndex = -1;
            UpdateTemplatePlaceholder();
        }
    }
}
