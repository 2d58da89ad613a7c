namespace Mivatro.Application;

/// <summary>Whether listing the recording endpoints succeeded.</summary>
public enum CaptureDeviceEnumerationResultKind
{
    Succeeded,
    Failed
}
