using Mivatro.Windows.Platform;

namespace Mivatro.Tests.Platform;

public sealed class WindowsTextDeliveryPolicyTests
{
    private const int Edit = 50004, Document = 50030, Button = 50000;

    /// <summary>
    /// The profile covers notepad from version 1.0 up to 2.0 and only the Edit control type.
    /// </summary>
    private static WindowsTextDeliveryPolicyProfile Notepad(string processName = "notepad") =>
        new("notepad-r1", processName, new Version(1, 0), new Version(2, 0), new HashSet<int> { Edit }, 2048, "notepad-evidence", "notepad-security");

    [Fact]
    public void AProcessProfileAppliesInsideItsVersionRangeAndTheGenericProfileOtherwise()
    {
        var policy = new WindowsTextDeliveryPolicy(1, "r1", [Notepad()], WindowsTextDeliveryPolicy.CreateGenericProfile());

        // Process matching ignores case and the ".exe" suffix.
        Assert.True(policy.TryMatch("NOTEPAD.EXE", new Version(1, 9), Edit, out var specific));
        Assert.Equal("notepad-r1", specific!.ProfileId);
        // Version 2.0 falls back to the generic profile, so the upper bound is exclusive.
        Assert.True(policy.TryMatch("notepad.exe", new Version(2, 0), Edit, out var outside));
        Assert.True(outside!.IsGenericCapability);
        Assert.True(policy.TryMatch("notepad.exe", new Version(1, 5), Document, out var otherControl));
        Assert.True(otherControl!.IsGenericCapability);
        // With no process name or version, the generic profile still applies.
        Assert.True(policy.TryMatch(null, null, Edit, out var unknownProcess));
        Assert.True(unknownProcess!.IsGenericCapability);

        var withoutFallback = new WindowsTextDeliveryPolicy(1, "r1", [Notepad()]);
        // Without a generic fallback an unmatched target returns false and a null profile.
        Assert.False(withoutFallback.TryMatch("winword.exe", new Version(16, 0), Button, out var none));
        Assert.Null(none);
    }

    [Fact]
    public void AnUnsafeOrAmbiguousPolicyIsRejected()
    {
        var generic = WindowsTextDeliveryPolicy.CreateGenericProfile();
        // Only policy version 1 is accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => new WindowsTextDeliveryPolicy(2, "r1", [], generic));
        // The generic profile may not allow boundary adaptation.
        Assert.Throws<ArgumentException>(() => new WindowsTextDeliveryPolicy(1, "r1", [], generic with { BoundaryAdaptationAllowed = true }));
        // Two profiles for the same process name, differing only in case, are ambiguous.
        Assert.Throws<ArgumentException>(() => new WindowsTextDeliveryPolicy(1, "r1", [Notepad(), Notepad("NotePad") with { ProfileId = "other" }]));
        // A wildcard in a process name is refused.
        Assert.Throws<ArgumentException>(() => new WindowsTextDeliveryPolicy(1, "r1", [Notepad("note*")]));
    }
}
