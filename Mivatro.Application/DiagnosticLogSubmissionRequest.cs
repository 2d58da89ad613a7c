namespace Mivatro.Application;

/// <summary>診断ログ送信の要求。</summary>
public sealed record DiagnosticLogSubmissionRequest(string WindowId);
