/*
 * Names the component a diagnostic refers to; None is 0, the default.
 */
namespace Mivatro.Application;

public enum DiagnosticComponent
{
    None,
    Voice,
    TextDelivery,
    Keyboard,
    History,
    Dictionary,
    Other
}
