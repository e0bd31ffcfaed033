using System.Globalization;
using System.Windows;
using LanriVik.Resources;
using LanriVik.Services;

namespace LanriVik
{
    public partial class App : Application
    {
        /// <summary>
        /// Applies the saved language before StartupUri opens the main window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            try { Strings.CurrentCulture = new CultureInfo(SettingsService.Instance.Settings.Language); }
            catch (CultureNotFoundException) { }
            base.OnStartup(e);
        }
    }
}
