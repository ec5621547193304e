namespace NorleVex.Services;

/// <summary>
/// One bundle of services per platform; the desktop bundle comes from
/// DesktopPlatformServices.Create.
/// </summary>
public interface IPlatformServices
{
    IGalleryStore GalleryStore { get; }
    IFileStore FileStore { get; }
    IAppLogger Logger { get; }
    IConfigurationProvider Config { get; }
    IFileStorage Storage { get; }
    IVoiceRecorder VoiceRecorder { get; }
}
