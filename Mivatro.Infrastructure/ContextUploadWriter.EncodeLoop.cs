namespace Mivatro.Infrastructure;

internal sealed partial class ContextUploadWriter
{
    /// <summary>
    /// Encodes the newest pending publication outside the lock until none is left, keeping only the
    /// encoding of the latest version; each result may start an update write.
    /// </summary>
    private void EncodeLoop()
    {
        while (true)
        {
            Mivatro.Application.ContextPublication publication;
            string updateId;
            lock (_sync)
            {
                // _encoding is cleared under the same lock that reads _pending, so a publication
                // queued after this check finds the loop stopped.
                if (_pending is null || _disposed || _finished || _token.IsCancellationRequested)
                {
                    _encoding = false;
                    return;
                }
                publication = _pending;
                _pending = null;
                // Attempts past the end reuse the last id: with 3 ids, attempts 2, 5 and 9 all use
                // index 2.
                updateId = _updateIds[Math.Min(_attempts, _updateIds.Length - 1)];
            }
            Ready? ready = null;
            // A cleared or released publication stores a null result.
            if (!publication.Clear && !publication.Released)
            {
                try
                {
                    ready = new Ready(publication.MaterialVersion, publication.CompletedStage,
                        _encode(Mivatro.Application.ContextUploadProjection.From(publication.Snapshot).Snapshot, updateId, _finishId));
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // A failed encode stores no result; OutOfMemoryException still propagates.
                    ready = null;
                }
            }
            lock (_sync)
            {
                // A result is kept only if no newer version was queued while encoding.
                if (_pending is null || _pending.MaterialVersion == publication.MaterialVersion)
                    _ready = ready;
                ScheduleUpdate();
            }
        }
    }
}
