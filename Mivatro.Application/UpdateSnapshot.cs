/*
 * Positional record bundling an availability, an optional version and a primary-action flag.
 */
namespace Mivatro.Application;

public sealed record UpdateSnapshot(
    UpdateAvailability Availability,
    string? Version,
    bool CanPerformPrimaryAction);
