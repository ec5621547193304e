namespace NorleVex.Models;

/// <summary>
/// Correction is the default value, being the first member.
/// </summary>
public enum EditKind
{
    Correction,
    Stylization
}
