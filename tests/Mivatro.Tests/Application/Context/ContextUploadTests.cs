using Mivatro.Application;

namespace Mivatro.Tests.Application.Context;

public class ContextUploadTests
{
    static readonly ContextSourceOrigin Origin = new(ContextCaptureStage.C1, 0);

    static ContextSession NewSession() => new(new ContextOwner(
        new VoiceOperationIdentity(new VoiceAttemptId(Guid.NewGuid()), 1, new AuthenticationAccountBinding("user", 1, default)), 1));

    /// <summary>
    /// The app slot names notepad.exe, and the cursor holds empty read values with no selection;
    /// the upload turns those empty values into cleared fields.
    /// </summary>
    static ContextStageResult Result(ContextCaptureStage stage) => new(
        stage, 0,
        App: new ContextApplicationMaterial(new ContextAppSlot(ContextSlotStatus.Available, null, "notepad.exe"), Origin),
        Cursor: new ContextCursorMaterial(Origin, ContextValue.Read("", 1024, Origin), ContextValue.Missing(),
            ContextSelectionState.Empty, ContextValue.Read("", 30003, Origin)));

    [Fact]
    public void AcceptedMaterialUploadsTheAppAndClearsTheEmptyCursorKeys()
    {
        using var session = NewSession();
        Assert.True(session.Accept(Result(ContextCaptureStage.C1)));
        Assert.True(session.EndStage(ContextCaptureStage.C1));

        var publication = session.Publication;
        var upload = ContextUploadProjection.From(publication.Snapshot);

        Assert.Equal(ContextCaptureStage.C1, publication.CompletedStage);
        Assert.Equal("notepad.exe", upload.Snapshot.AppProcess);
        Assert.Null(upload.Snapshot.BeforeText);
        // Empty cursor values are not sent as text: BeforeText stays null, and Before and Selected
        // are listed as cleared so old values are removed.
        Assert.Equal(ContextUploadFields.Before | ContextUploadFields.Selected, upload.ClearedFields);
    }

    [Fact]
    public void ResultsOfAnotherStageAndSuppressedSessionsUploadNothing()
    {
        using var session = NewSession();
        // A result for a stage other than C1 is refused. Accepting a C1 result and then
        // suppressing the session still leaves nothing to upload.
        Assert.False(session.Accept(Result(ContextCaptureStage.C2)));
        Assert.True(session.Accept(Result(ContextCaptureStage.C1)));
        session.Suppress();

        var publication = session.Publication;

        Assert.True(publication.Clear);
        Assert.False(ContextUploadProjection.From(publication.Snapshot).Snapshot.HasContent);
    }
}
