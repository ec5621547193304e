/*
 * Immutable prompt choice pairing an id and display label with its Value text; ToString shows the
 * label.
 */
namespace NorleVex.Models;

public class PromptOption
{
    public string Id { get; }
    public string Label { get; }
    public string Value { get; }

    public PromptOption(string id, string label, string value)
    {
        Id = id;
        Label = label;
        Value = value;
    }

    public override string ToString() => Label;
}
