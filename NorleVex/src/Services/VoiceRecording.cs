/*
 * Carries captured audio bytes with their format name, such as "wav".
 */
namespace NorleVex.Services;

public sealed record VoiceRecording(byte[] Data, string Format);
