namespace Mivatro.Application;

/// <summary>Operation names sent with dictionary and history operation events.</summary>
public static class AnalyticsOperations
{
    public const string Load = "load";
    public const string Search = "search";
    public const string LoadMore = "load_more";
    public const string Create = "create";
    public const string Update = "update";
    public const string Delete = "delete";
    public const string AutoCapture = "auto_capture";
    public const string Copy = "copy";
    public const string Retry = "retry";
    public const string ExportAudio = "export_audio";
    public const string RetentionChange = "retention_change";
    public const string StorageRetry = "storage_retry";
}
