namespace Mivatro.Application;

/// <summary>Keys of the uploaded context, as flags.</summary>
[Flags]
public enum ContextUploadFields
{
    None = 0,
    Before = 1,
    After = 2,
    Selected = 4,
    Title = 8,
    App = 16,
    Domain = 32,
    ControlName = 64
}
