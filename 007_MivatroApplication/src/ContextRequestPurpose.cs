namespace Mivatro.Application;

/// <summary>
/// What a context worker request reads. The second-stroke purposes ask for the same stage reads as
/// BaseStage and PageStage.
/// </summary>
public enum ContextRequestPurpose
{
    BaseStage = 1,
    PageStage = 2,
    Permission = 3,
    DiagnosticDetail = 4,
    SecondStrokeBackground = BaseStage,
    SecondStrokeEnrich = PageStage
}
