namespace Mivatro.Application;

/// <summary>
/// Leaves every language to detection by the service.
/// </summary>
public sealed class AutoDetectVoiceLanguagePreferenceProvider : IVoiceLanguagePreferenceProvider
{
    public static AutoDetectVoiceLanguagePreferenceProvider Instance { get; } = new();

    public Task<VoiceLanguagePreferenceSnapshot> GetCurrentAsync(CancellationToken cancellationToken) =>
        Task.FromResult(VoiceLanguagePreferenceSnapshot.AutoDetect);
}
