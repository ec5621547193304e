/*
 * Records microphone audio on Windows through NAudio's WASAPI capture into a temporary WAV file.
 * StartAsync sets up the capture and writer. On the capture thread, each chunk is appended to the
 * file and a 0 to 1 level for a meter is updated. StopAsync waits for the stop event, disposes the
 * capture and writer, reads the file back and deletes it. Shared state sits under _gate, and
 * without a running capture StopAsync returns null.
 */
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;

namespace NorleVex.Services;

public sealed class DesktopVoiceRecorder : IVoiceRecorder, IDisposable
{
    private readonly object _gate = new();
    private WasapiCapture? _capture;
    private WaveFileWriter? _writer;
    private string? _path;
    private TaskCompletionSource? _stopped;
    private double _level;

    public bool IsSupported => OperatingSystem.IsWindows();

    public double CurrentLevel => _level;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
            throw new InvalidOperationException("Microphone capture is only supported on Windows.");

        lock (_gate)
        {
            // A second start while recording does nothing and keeps the existing file.
            if (_capture is not null)
                return Task.CompletedTask;

            var path = Path.Combine(Path.GetTempPath(), $"norlevex-voice-{Guid.NewGuid():N}.wav");
            var capture = new WasapiCapture();
            var writer = new WaveFileWriter(path, capture.WaveFormat);
            _path = path;
            _capture = capture;
            _writer = writer;
            // Continuations run asynchronously, so StopAsync does not resume on the capture thread
            // inside the stop callback.
            _stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _level = 0;
            // Handlers are attached only after every field is set, so the first chunk finds the
            // writer in place.
            capture.DataAvailable += OnDataAvailable;
            capture.RecordingStopped += OnRecordingStopped;
            capture.StartRecording();
        }

        return Task.CompletedTask;
    }

    public async Task<VoiceRecording?> StopAsync(CancellationToken cancellationToken = default)
    {
        WasapiCapture? capture;
        TaskCompletionSource? stopped;
        lock (_gate)
        {
            capture = _capture;
            stopped = _stopped;
        }

        if (capture is null || stopped is null)
            return null;

        // Stopping and waiting happen outside _gate because the capture callbacks take _gate, and
        // holding it here could stall them.
        capture.StopRecording();
        await stopped.Task.ConfigureAwait(false);

        byte[] bytes;
        long dataLength;
        lock (_gate)
        {
            // The header's size depends on the capture format, so the audio written is taken
            // from the writer before Cleanup disposes it.
            dataLength = _writer?.Length ?? 0;
            Cleanup();
            // Cleanup has already disposed the writer and closed the file, so the whole file can
            // be read back.
            bytes = _path is not null && File.Exists(_path) ? File.ReadAllBytes(_path) : [];
            TryDelete();
        }

        // A recording with no audio data, or a missing file, yields null instead of an empty clip.
        return dataLength == 0 || bytes.Length == 0 ? null : new VoiceRecording(bytes, "wav");
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_gate)
        {
            _writer?.Write(e.Buffer, 0, e.BytesRecorded);
        }
        _level = ComputeLevel(e.Buffer, e.BytesRecorded);
    }

    // RMS over this chunk, scaled to 0-1. WasapiCapture delivers 32 bit float PCM
    // (IEEE float) or 16/32 bit integer PCM depending on the device.
    private double ComputeLevel(byte[] buffer, int bytes)
    {
        var format = _capture?.WaveFormat;
        if (format is null || bytes <= 0)
            return 0;

        double sum = 0;
        int samples = 0;
        // Shared-mode capture usually reports an extensible format, whose sub-format tells float
        // from integer samples.
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format is WaveFormatExtensible extensible && extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        if (isFloat && format.BitsPerSample == 32)
        {
            for (int i = 0; i + 4 <= bytes; i += 4)
            {
                float s = BitConverter.ToSingle(buffer, i);
                sum += s * s;
                samples++;
            }
        }
        else if (format.BitsPerSample == 16)
        {
            for (int i = 0; i + 2 <= bytes; i += 2)
            {
                double s = BitConverter.ToInt16(buffer, i) / 32768.0;
                sum += s * s;
                samples++;
            }
        }
        else if (format.BitsPerSample == 32)
        {
            for (int i = 0; i + 4 <= bytes; i += 4)
            {
                double s = BitConverter.ToInt32(buffer, i) / 2147483648.0;
                sum += s * s;
                samples++;
            }
        }

        // Formats that match none of the branches, such as 24 bit integer, leave samples at zero
        // and read as silent. Interleaved channels all count toward one RMS.
        if (samples == 0)
            return 0;

        // Example: a 16 bit chunk whose samples are all 2048 gives s = 0.0625, an RMS of 0.0625
        // and a level of 0.25. Samples of 8192 reach the 1.0 cap.
        var rms = Math.Sqrt(sum / samples);
        // Speech RMS is far below full scale; boost so normal speech fills the meter.
        return Math.Min(1.0, rms * 4.0);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        TaskCompletionSource? stopped;
        lock (_gate)
            stopped = _stopped;

        stopped?.TrySetResult();
    }

    private void Cleanup()
    {
        if (_capture is not null)
        {
            // Handlers are detached before disposing, so no late callback reaches a recorder that
            // is being torn down.
            _capture.DataAvailable -= OnDataAvailable;
            _capture.RecordingStopped -= OnRecordingStopped;
            _capture.Dispose();
            _capture = null;
        }

        _writer?.Dispose();
        _writer = null;
        _stopped = null;
        _level = 0;
    }

    private void TryDelete()
    {
        if (_path is null) return;
        try { File.Delete(_path); }
        catch { }
        _path = null;
    }

    public void Dispose()
    {
        // Disposing mid-recording drops the capture without waiting for its stop event and deletes
        // the temporary file.
        lock (_gate)
        {
            Cleanup();
            TryDelete();
        }
    }
}
