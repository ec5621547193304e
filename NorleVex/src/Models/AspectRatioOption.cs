using CommunityToolkit.Mvvm.ComponentModel;

namespace NorleVex.Models;

public partial class AspectRatioOption : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public AspectRatioOption(string ratio, string label)
    {
        Ratio = ratio;
        Label = label;
    }

    public string Ratio { get; }
    public string Label { get; }

    /// <summary>
    /// The label is what a list or combo box shows when no template is set.
    /// </summary>
    public override string ToString() => Label;
}
