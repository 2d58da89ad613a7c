namespace Mivatro.Application;

/// <summary>
/// What a context worker request reads. The supervisor's Permission and DiagnosticDetail and the
/// second-stroke purposes ask for the same stage reads as BaseStage and PageStage.
/// </summary>
public enum ContextRequestPurpose
{
    BaseStage = 1,
    PageStage = 2,
    Permission = BaseStage,
    DiagnosticDetail = PageStage,
    SecondStrokeBackground = BaseStage,
    SecondStrokeEnrich = PageStage
}
