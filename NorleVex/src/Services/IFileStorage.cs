namespace NorleVex.Services;

/// <summary>
/// Marker for the platform's media storage; nothing is called on it yet.
/// </summary>
public interface IFileStorage
{
}
