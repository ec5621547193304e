namespace NorleVex.Services;

/// <summary>
/// NorleVexApiClient.MediaName sends the video name for Video and the image name for anything else.
/// </summary>
public enum MediaType
{
    Image,
    Video
}
