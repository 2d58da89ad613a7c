namespace Mivatro.Infrastructure;

/// <summary>A dictionary request failed with a service or local code; IsTransient marks one worth retrying.</summary>
public sealed class DictionaryApiException(string code, bool isTransient) : Exception($"Dictionary request failed: {code}.")
{
    public string Code { get; } = code;
    public bool IsTransient { get; } = isTransient;
}
