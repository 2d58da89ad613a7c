using System.Text.Json;
using System.Text.Json.Serialization;
using Mivatro.Domain;

namespace Mivatro.Application;

/// <summary>
/// Detail for a context-page read: its outcome and how many ancestors and
/// embedded windows were traversed.
/// </summary>
public sealed record ContextPageReadDetails(
    ContextPageReadOutcome Outcome,
    int AncestorsVisited = 0,
    int EmbeddedWindowsPassed = 0);
