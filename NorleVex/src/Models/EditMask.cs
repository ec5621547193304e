using CommunityToolkit.Mvvm.ComponentModel;

namespace NorleVex.Models;

/// <summary>
/// A marked region; X, Y, Width and Height are fractions (0..1) of the image size.
/// </summary>
public partial class EditMask : ObservableObject
{
    [ObservableProperty]
    private string _instruction = string.Empty;

    public string ShapeName { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}
