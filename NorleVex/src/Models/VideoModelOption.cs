/*
 * Immutable video model id and display name; ToString returns the name for lists.
 */
namespace NorleVex.Models;

public class VideoModelOption
{
    public VideoModelOption(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }

    public override string ToString() => Name;
}
