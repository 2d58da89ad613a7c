namespace Mivatro.Application;

/// <summary>Whether a worker result changed the session material.</summary>
public enum ContextOriginActivity
{
    Accepted,
    Ignored
}

/// <summary>Origin proof recorded in context diagnostics.</summary>
public enum ContextOriginProof
{
}

/// <summary>Origin binding proof recorded in context diagnostics.</summary>
public enum ContextOriginBindingProof
{
}

/// <summary>Origin failure recorded in context diagnostics.</summary>
public enum ContextOriginFailure
{
}

/// <summary>How the initial context origin was resolved, as recorded in diagnostics.</summary>
public enum ContextInitialResolution
{
}
