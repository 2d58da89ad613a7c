namespace Mivatro.Application;

/// <summary>
/// The two capture stages of one session. The worker (Base, Page) and the voice service
/// (Background, Enrichment) name the same two stages; values start at 1 because the stage also
/// serves as the request generation.
/// </summary>
public enum ContextCaptureStage
{
    C1 = 1,
    C2 = 2,
    Base = C1,
    Page = C2,
    Background = C1,
    Enrichment = C2
}
