/*
 * Projects a context material snapshot into uploadable values. Only reliable, non-empty text
 * survives, and keys whose source slot was read as empty go into ClearedFields instead. Null
 * material gives an empty snapshot with nothing cleared.
 */
namespace Mivatro.Application;

/// <summary>コンテキストの素材を、送信可能な値だけから組み立てる。
/// <see cref="ContextMaterialSnapshot"/> を正本に、送信先の契約を反映する。</summary>
public sealed record ContextUploadProjection(ContextUploadSnapshot Snapshot, ContextUploadFields ClearedFields)
{
    /// <summary>送信素材を取り出す。値はそのまま運ばれ、トリムしない。
    /// 送信してはならない値は null として落とす。</summary>
    public static ContextUploadProjection From(ContextMaterialSnapshot? material)
    {
        if (material is null)
        {
            return new ContextUploadProjection(new ContextUploadSnapshot(), ContextUploadFields.None);
        }

        var cleared = ContextUploadFields.None;

        string? Text(ContextValue? v, ContextUploadFields key)
        {
            // A slot read as Empty with text "" marks its key cleared, but Reliable still returns
            // null for it, so the key is absent from Snapshot while present in ClearedFields.
            if (v is { Status: ContextSlotStatus.Empty, Text: "" })
            {
                cleared |= key;
            }

            return Reliable(v);
        }

        var before = Text(material.Cursor?.Before, ContextUploadFields.Before);
        var after = Text(material.Cursor?.After, ContextUploadFields.After);
        var selected = Text(material.Cursor?.Selected, ContextUploadFields.Selected);
        var title = Reliable(material.Page.Title) ?? Reliable(material.WindowTitle);
        // Title is cleared only when neither source is reliable and at least one reports Empty; a
        // reliable window title covers an empty page title.
        if (title is null && (material.Page.Title.Status == ContextSlotStatus.Empty || material.WindowTitle.Status == ContextSlotStatus.Empty))
        {
            cleared |= ContextUploadFields.Title;
        }
        var domain = Text(material.Page.Domain, ContextUploadFields.Domain);
        var controlName = Text(material.ControlName, ContextUploadFields.ControlName);
        // App needs Reliable status and a non-empty process name, and it is never put in
        // ClearedFields.
        var appProcess = material.App?.Value is { Status: ContextSlotStatus.Reliable, ProcessName.Length: > 0 } app ? app.ProcessName : null;

        return new ContextUploadProjection(new ContextUploadSnapshot(before, after, selected, title, appProcess, domain, controlName), cleared);
    }

    /// <summary>意味のある信頼値だけを値に落とす。保守的境界。</summary>
    internal static string? Reliable(ContextValue? v) =>
        v is { Reliable: true, Text: { Length: > 0 } } ? v.Text : null;
}
