using Avalonia;
using Avalonia.Controls;

namespace NorleVex.Views
{
    /// <summary>
    /// Заставка при запуске: версия приложения и индикатор загрузки.
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent, since named controls exist only once the XAML is
            // loaded.
            var versionText = this.FindControl<TextBlock>("VersionText");
            // A missing VersionText leaves the label blank rather than throwing.
            if (versionText != null)
                versionText.Text = "Версия " + Services.AutoUpdateService.GetCurrentVersion();
        }
    }
}
