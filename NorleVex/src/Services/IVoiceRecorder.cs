namespace NorleVex.Services;

public interface IVoiceRecorder
{
    bool IsSupported { get; }
    /// <summary>
    /// A meter value from 0 to 1. The desktop recorder resets it to 0 when a recording ends.
    /// </summary>
    double CurrentLevel { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    Task<VoiceRecording?> StopAsync(CancellationToken cancellationToken = default);
}
