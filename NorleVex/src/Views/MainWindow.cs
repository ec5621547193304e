/*
 * Builds the main window with fixed starting and minimum sizes. It puts a NorleVexWindowContent
 * bound to the given view model inside and forwards key presses and the opened event to it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Platform;
using NorleVex.Models;
using NorleVex.Services;
using NorleVex.ViewModels;

namespace NorleVex.Views;

/// <summary>
/// The program's main window: holds the view with its view model and passes it the window's keys.
/// </summary>
public sealed class MainWindow : Window
{
    public MainWindow(NorleVexWindowViewModel viewModel, SessionContext? session)
    {
        Title = "NorleVex";
        Width = 1280;
        Height = 820;
        MinWidth = 640;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://NorleVex/Assets/NorleVex.ico")));

        var view = new NorleVexWindowContent();
        // A null session leaves the action null, which hides the screenshot button.
        view.SetScreenshotAction(session?.TakeScreenShot);
        view.DataContext = viewModel;
        Content = view;

        KeyDown += (_, e) => view.HandleWindowKeyDown(e);
        // The icon is re-picked first; the video engine is then prepared only after the window has
        // opened, awaited inside this async handler.
        Opened += async (_, _) =>
        {
            WindowIconHelper.ApplyBestFitIcon(this);
            await view.PrepareVideoEngineAsync();
        };
    }
}
