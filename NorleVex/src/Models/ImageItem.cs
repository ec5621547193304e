/*
 * Observable record of one generated image or video, holding prompt texts, scene-option ids and
 * file paths, with edited derivatives nested in Children. Any change to Children re-raises
 * notifications for HasChildren and EditCountText, so bound views refresh without manual calls.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorleVex.ViewModels;

namespace NorleVex.Models;

public partial class ImageItem : ObservableObject
{
    public ObservableCollection<ImageItem> Children { get; } = new();

    public ImageItem()
    {
        // The computed properties below have no setters, so this handler is what tells bindings
        // they changed; Children is get-only, so the subscription cannot be lost by replacing the
        // collection.
        Children.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasChildren));
            OnPropertyChanged(nameof(EditCountText));
        };
    }

    public bool HasChildren => Children.Count > 0;

    /// <summary>
    /// Reads the count on each access, so an item with three children shows 3 in this label.
    /// </summary>
    public string EditCountText => $"Редактирования: {Children.Count}";

    [ObservableProperty] private string _promptId = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _path = string.Empty;
    [ObservableProperty] private string _dimensions = string.Empty;
    [ObservableProperty] private string _size = string.Empty;
    [ObservableProperty] private string _prompt = string.Empty;
    [ObservableProperty] private string _userPrompt = string.Empty;
    [ObservableProperty] private string _inputImagePath = string.Empty;
    /// <summary>
    /// Holds the moment of construction until something assigns another date.
    /// </summary>
    [ObservableProperty] private DateTime _creationDate = DateTime.Now;
    [ObservableProperty] private bool _isVideo;
    [ObservableProperty] private string _thumbnailPath = string.Empty;
    [ObservableProperty] private string? _environmentId;
    [ObservableProperty] private string? _timeOfDayId;
    [ObservableProperty] private string? _weatherId;
    [ObservableProperty] private string? _seasonId;
    [ObservableProperty] private string? _modelId;
    [ObservableProperty] private string? _parentId;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isSelected;
}
