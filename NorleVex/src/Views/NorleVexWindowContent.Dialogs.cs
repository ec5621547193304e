/*
 * Builds dialogs in code for the main window content and runs the view model's central actions
 * from button clicks. Each click handler first checks that the DataContext is a
 * NorleVexWindowViewModel. The create, edit and video handlers then pass a help gate, which shows
 * a help dialog unless that help is suppressed, before running a command. Each dialog reports its
 * answer through a local variable that its button handlers set just before closing it. The dialog
 * is shown modally when the control sits in a Window; otherwise it is shown on its own, and a task
 * completes when it closes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentIcons.Common;
using NorleVex.Models;
using NorleVex.Services;
using NorleVex.ViewModels;
using Avalonia.Layout;
using Avalonia.Platform;
using Symbol = FluentIcons.Common.Symbol;

namespace NorleVex.Views;

public partial class NorleVexWindowContent : UserControl
{
    /// <summary>
    /// Opens the API key dialog, prefilled with the current key, and stores a filtered key when OK
    /// is clicked; Cancel or closing the window leaves the stored key unchanged.
    /// </summary>
    private void ApiKeyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not NorleVexWindowViewModel vm)
            return;

        // Draws the same glyph shown above the label into a 32x32 bitmap so the dialog's window
        // icon matches its content; the glyph is set at size 24 and drawn at (4, 2), roughly
        // centred.
        using var bmp = new RenderTargetBitmap(new PixelSize(32, 32));
        using (var ctx = bmp.CreateDrawingContext())
        {
            var emoji = new FormattedText(
                "\uD83D\uDD11",
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI Emoji"),
                24,
                Brushes.DarkSlateGray);
            ctx.DrawText(emoji, new Point(4, 2));
        }

        // The bitmap is saved to a memory stream and rewound so that WindowIcon reads it from the
        // start.
        using var stream = new MemoryStream();
        bmp.Save(stream);
        stream.Position = 0;

        var dialog = new Window
        {
            Title = "API-ключ",
            Width = 420,
            Height = 200,
            CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#1e1e1e")),
            Icon = new WindowIcon(stream)
        };

        var apiKeyTextBox = new TextBox
        {
            Watermark = "Введите ваш API-ключ",
            Text = vm.ApiKey,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };

        var okButton = new Button
        {
            Content = "ОК",
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.Parse("#0d8bf2")),
            Foreground = new SolidColorBrush(Color.Parse("#ffffff")),
            Width = 100
        };

        var cancelButton = new Button
        {
            Content = "Отмена",
            Width = 100,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };

        var buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        buttonsPanel.Children.Add(okButton);
        buttonsPanel.Children.Add(cancelButton);

        var panel = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(20)
        };
        var icon = new TextBlock
        {
            Text = "\uD83D\uDD11",
            FontSize = 28,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        };
        var label = new TextBlock
        {
            Text = "Введите API-ключ для сервиса NorleVex:",
            TextWrapping = TextWrapping.Wrap,
        };

        panel.Children.Add(icon);
        panel.Children.Add(label);
        panel.Children.Add(apiKeyTextBox);
        panel.Children.Add(buttonsPanel);

        dialog.Content = panel;

        // ShowDialog is not awaited here, so the method goes on to wire the OK and Cancel handlers
        // while the dialog is already open; the handlers do their work only when clicked.
        var parent = TopLevel.GetTopLevel(this) as Window;
        if (parent != null)
            dialog.ShowDialog(parent);
        else
            dialog.Show();

        okButton.Click += (_, _) =>
        {
            // Removes every character that is not an ASCII letter or digit, including spaces,
            // hyphens and Cyrillic letters; for example " ab-12_C " is saved as "ab12C", and a box
            // with only such characters saves an empty key.
            var pattern = "[^a-zA-Z0-9]";
            var key = Regex.Replace(apiKeyTextBox.Text ?? string.Empty, pattern, "");
            vm.SaveApiKey(key);
            dialog.Close();
        };

        cancelButton.Click += (_, _) =>
        {
            dialog.Close();
        };
    }

    /// <summary>
    /// Does nothing unless a result review is active or a child is selected; after the help gate it
    /// asks whether to reuse the selected image's settings.
    /// </summary>
    private async void CreateNewButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not NorleVexWindowViewModel vm ||
            (!vm.IsResultReviewActive && !vm.IsChildSelected))
            return;

        if (!await PassHelpGateAsync(vm, CentralActionHelp.CreateNew))
            return;

        // The answer is three-way: null means the choice dialog was closed without a button and
        // nothing happens, true repeats the result with its settings, and false starts a new
        // request from scratch.
        var useSettings = await AskCreateNewChoiceAsync();
        if (useSettings is null)
            return;

        if (useSettings == true)
        {
            vm.RepeatResultCommand.Execute(null);
        }
        else
        {
            vm.StartNewRequestFromScratch();
        }
    }

    /// <summary>
    /// The command's CanExecute is checked only after the help gate, so the help can appear even
    /// when the toggle then does nothing.
    /// </summary>
    private async void EditModeButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not NorleVexWindowViewModel vm)
            return;

        if (!await PassHelpGateAsync(vm, CentralActionHelp.Edit))
            return;

        if (vm.ToggleEditModeCommand.CanExecute(null))
            vm.ToggleEditModeCommand.Execute(null);
    }

    /// <summary>
    /// As with edit mode, the help gate comes first and the command runs only if it can execute at
    /// that point.
    /// </summary>
    private async void CreateVideoButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not NorleVexWindowViewModel vm)
            return;

        if (!await PassHelpGateAsync(vm, CentralActionHelp.CreateVideo))
            return;

        if (vm.CreateVideoFromImageCommand.CanExecute(null))
            vm.CreateVideoFromImageCommand.Execute(null);
    }

    /// <summary>
    /// Шлюз справки перед центральным действием. Возвращает true, если
    /// можно продолжать (пользователь нажал «Понятно» или «Больше не показывать»,
    /// во втором случае подавление применяется сразу); false — если окно
    /// закрыто без выбора.
    /// </summary>
    private async Task<bool> PassHelpGateAsync(NorleVexWindowViewModel vm, CentralActionHelpInfo help)
    {
        // A suppressed key skips the dialog entirely and counts as permission to continue.
        if (vm.IsHelpSuppressed(help.Key))
            return true;

        // The result is one of "ok", "never" or "cancel"; any other outcome is impossible because
        // ShowCentralActionHelpAsync starts from "cancel" and only its buttons change it.
        var choice = await ShowCentralActionHelpAsync(help);
        if (choice == "cancel")
            return false;

        // Suppression is recorded before returning true, so the same key skips its help from the
        // next call on, and the current action still proceeds.
        if (choice == "never")
            vm.SuppressHelp(help.Key);

        return true;
    }

    /// <summary>
    /// Builds a help dialog with the given title and body and returns "ok" or "never" for its two
    /// buttons, or "cancel" when the window is closed another way.
    /// </summary>
    private async Task<string> ShowCentralActionHelpAsync(CentralActionHelpInfo help)
    {
        var accentBrush = new SolidColorBrush(Color.Parse("#0d8bf2"));
        var accentBorderBrush = new SolidColorBrush(Color.Parse("#0a7ad9"));
        var suppressBrush = new SolidColorBrush(Color.Parse("#3a3a3d"));
        var suppressBorderBrush = new SolidColorBrush(Color.Parse("#4a4a4d"));
        var whiteBrush = new SolidColorBrush(Color.Parse("#ffffff"));
        var bodyBrush = new SolidColorBrush(Color.Parse("#c9c9c9"));

        var okButton = new Button
        {
            Content = "Понятно",
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Background = accentBrush,
            BorderBrush = accentBorderBrush,
            BorderThickness = new Avalonia.Thickness(1),
            Foreground = whiteBrush,
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Thickness(16, 8),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            MinWidth = 170
        };

        // The suppress button uses the darker secondary colours and no semibold weight, so the
        // accent button reads as the default choice.
        var neverButton = new Button
        {
            Content = "Больше не показывать",
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Background = suppressBrush,
            BorderBrush = suppressBorderBrush,
            BorderThickness = new Avalonia.Thickness(1),
            Foreground = whiteBrush,
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Thickness(16, 8),
            FontSize = 13,
            MinWidth = 120
        };

        var buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        buttonsPanel.Children.Add(okButton);
        buttonsPanel.Children.Add(neverButton);

        var bodyLabel = new TextBlock
        {
            Text = help.Body,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 19,
            Foreground = bodyBrush
        };

        var panel = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(20)
        };
        panel.Children.Add(bodyLabel);
        panel.Children.Add(buttonsPanel);

        // The owning window is looked up once and decides both the startup position and whether
        // the dialog is shown modally.
        var parentWindow = TopLevel.GetTopLevel(this) as Window;
        var dialog = new Window
        {
            Title = help.Title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#1e1e1e")),
            Content = panel,
            WindowStartupLocation = parentWindow is not null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen,
            Icon = LoadAppIcon(),
        };
        // The icon from LoadAppIcon is set at construction, and once the window has opened it is
        // also handed to WindowIconHelper.ApplyBestFitIcon.
        dialog.Opened += (_, _) =>
        {
            WindowIconHelper.ApplyBestFitIcon(dialog);
        };

        // Starting from "cancel" makes closing the window by any means other than the two buttons
        // count as cancelling.
        var choice = "cancel";
        okButton.Click += (_, _) =>
        {
            choice = "ok";
            dialog.Close();
        };
        neverButton.Click += (_, _) =>
        {
            choice = "never";
            dialog.Close();
        };

        // Both branches finish only after the dialog has closed, so choice holds the final value
        // when it is returned.
        if (parentWindow is not null)
            await dialog.ShowDialog(parentWindow);
        else
            await ShowUntilClosedAsync(dialog);

        return choice;
    }

    /// <summary>
    /// Asks whether to reuse the selected image's settings; it returns true for the settings
    /// button, false for the from-scratch button and null if the window is closed without either.
    /// </summary>
    private async Task<bool?> AskCreateNewChoiceAsync()
    {
        var accentBrush = new SolidColorBrush(Color.Parse("#0d8bf2"));
        var accentBorderBrush = new SolidColorBrush(Color.Parse("#0a7ad9"));
        var secondaryBrush = new SolidColorBrush(Color.Parse("#3a3a3d"));
        var secondaryBorderBrush = new SolidColorBrush(Color.Parse("#4a4a4d"));
        var whiteBrush = new SolidColorBrush(Color.Parse("#ffffff"));
        var bodyBrush = new SolidColorBrush(Color.Parse("#c9c9c9"));

        var settingsButton = new Button
        {
            Content = "Использовать настройки",
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Background = accentBrush,
            BorderBrush = accentBorderBrush,
            BorderThickness = new Avalonia.Thickness(1),
            Foreground = whiteBrush,
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Thickness(16, 8),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            MinWidth = 170
        };

        var scratchButton = new Button
        {
            Content = "С нуля",
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Background = secondaryBrush,
            BorderBrush = secondaryBorderBrush,
            BorderThickness = new Avalonia.Thickness(1),
            Foreground = whiteBrush,
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Thickness(16, 8),
            FontSize = 13,
            MinWidth = 120
        };

        var buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        buttonsPanel.Children.Add(settingsButton);
        buttonsPanel.Children.Add(scratchButton);

        var bodyLabel = new TextBlock
        {
            Text = "Использовать настройки выбранного изображения или начать с нуля?",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 19,
            Foreground = bodyBrush
        };

        var panel = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(20)
        };
        panel.Children.Add(bodyLabel);
        panel.Children.Add(buttonsPanel);

        var parentWindow = TopLevel.GetTopLevel(this) as Window;
        var dialog = new Window
        {
            Title = "Создать новое изображение",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#1e1e1e")),
            Content = panel,
            WindowStartupLocation = parentWindow is not null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen,
            Icon = LoadAppIcon(),
        };
        dialog.Opened += (_, _) =>
        {
            WindowIconHelper.ApplyBestFitIcon(dialog);
        };

        // Left null unless a button is clicked, which lets CreateNewButton_Click tell a dismissed
        // dialog apart from a real choice.
        bool? result = null;
        settingsButton.Click += (_, _) =>
        {
            result = true;
            dialog.Close();
        };
        scratchButton.Click += (_, _) =>
        {
            result = false;
            dialog.Close();
        };

        // The branch follows ShowCentralActionHelpAsync: a modal dialog over the parent when there
        // is one, otherwise a standalone window awaited until it closes.
        if (parentWindow is not null)
            await dialog.ShowDialog(parentWindow);
        else
            await ShowUntilClosedAsync(dialog);

        return result;
    }

    /// <summary>
    /// The program's icon for a dialog. The icon is read when the WindowIcon is made, so the
    /// stream closes here.
    /// </summary>
    private static WindowIcon LoadAppIcon()
    {
        // The asset URI names the NorleVex assembly, so the icon must be included as an Avalonia
        // resource at that path.
        using var stream = AssetLoader.Open(new Uri("avares://NorleVex/Assets/NorleVex.ico"));
        return new WindowIcon(stream);
    }

    /// <summary>
    /// Shows a dialog that has no owner window and completes when it closes, as ShowDialog does
    /// with an owner, so the caller reads the choice only after the user has made it.
    /// </summary>
    private static Task ShowUntilClosedAsync(Window dialog)
    {
        var closed = new TaskCompletionSource();
        // The Closed handler is attached before Show so that a close can never happen before
        // anyone is listening; TrySetResult also tolerates a second Closed event without throwing.
        dialog.Closed += (_, _) => closed.TrySetResult();
        dialog.Show();
        return closed.Task;
    }
}
