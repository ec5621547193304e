/*
 * Immutable image model id and label; ToString returns the label for list display.
 */
namespace NorleVex.Models;

public class ImageModelOption
{
    public string Id { get; }
    public string Label { get; }

    public ImageModelOption(string id, string label)
    {
        Id = id;
        Label = label;
    }

    public override string ToString() => Label;
}
