namespace Mivatro.Application;

/// <summary>Point in the capture-to-upload path at which context content is recorded.</summary>
public enum ContextContentStage
{
    Filling,
    OriginCaptured,
    OriginBound,
    OriginMaterialized,
    Prompt,
    BrokerRequest,
    FinalEgressStarted,
    FinalEgressSucceeded,
    FinalEgressFailed
}
