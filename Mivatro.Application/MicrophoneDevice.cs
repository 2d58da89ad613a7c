/*
 * Microphone device entry holding an identifier and a display name.
 */
namespace Mivatro.Application;

public sealed record MicrophoneDevice(string Id, string DisplayName);
