namespace Mivatro.Application;

/// <summary>送信対象のコンテキスト素材。null はそのキーを送信しないことを表す。
/// null と &quot;&quot; は区別する。&quot;&quot; は「取得に成功し値が無い」であり、
/// サーバーではその項目が削除される。null は「取得できていない」を表して削除されない。</summary>
public sealed record ContextUploadSnapshot(
    string? BeforeText = null,
    string? AfterText = null,
    string? SelectedText = null,
    string? Title = null,
    string? AppProcess = null,
    string? PageDomain = null,
    string? ControlName = null)
{
    /// <summary>値を持つキー。空文字はキーを持つため値ありに数える。</summary>
    public ContextUploadFields Fields =>
        (BeforeText is null ? ContextUploadFields.None : ContextUploadFields.Before) |
        (AfterText is null ? ContextUploadFields.None : ContextUploadFields.After) |
        (SelectedText is null ? ContextUploadFields.None : ContextUploadFields.Selected) |
        (Title is null ? ContextUploadFields.None : ContextUploadFields.Title) |
        (AppProcess is null ? ContextUploadFields.None : ContextUploadFields.App) |
        (PageDomain is null ? ContextUploadFields.None : ContextUploadFields.Domain) |
        (ControlName is null ? ContextUploadFields.None : ContextUploadFields.ControlName);

    /// <summary>送信するキーが一つでもあるか。</summary>
    public bool HasContent => Fields != ContextUploadFields.None;
}
