/*
 * Carries a platform lifecycle event kind tagged with its lifecycle generation.
 */
namespace Mivatro.Windows.KeyboardProtocol;

public readonly record struct KeyboardPlatformLifecycleEvent(
    KeyboardPlatformLifecycleEventKind Kind,
    long LifecycleGeneration);
