namespace Mivatro.Infrastructure;

/// <summary>Encrypts analytics payloads at rest in the outbox.</summary>
public interface IAnalyticsPayloadProtector
{
    byte[] Protect(byte[] bytes);
    byte[] Unprotect(byte[] bytes);
}
