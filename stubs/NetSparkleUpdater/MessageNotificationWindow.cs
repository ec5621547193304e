// Stand-in for NetSparkleUpdater.UI.Avalonia's MessageNotificationWindow and its view model: a small
// window with a message and a button that closes it.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NetSparkleUpdater.UI.Avalonia.ViewModels;

namespace NetSparkleUpdater.UI.Avalonia.ViewModels
{
    public class MessageNotificationWindowViewModel(string message)
    {
        public string Message { get; } = message;
    }
}

namespace NetSparkleUpdater.UI.Avalonia
{
    public class MessageNotificationWindow : Window
    {
        public MessageNotificationWindow(MessageNotificationWindowViewModel viewModel, WindowIcon? icon)
        {
            DataContext = viewModel;
            if (icon is not null)
            {
                Icon = icon;
            }

            SizeToContent = SizeToContent.WidthAndHeight;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var close = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += (_, _) => Close();
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 16,
                MaxWidth = 420,
                Children = { new TextBlock { Text = viewModel.Message, TextWrapping = TextWrapping.Wrap }, close },
            };
        }
    }
}
