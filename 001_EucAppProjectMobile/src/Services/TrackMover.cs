/*
 * Moves a ride between the device store and the server in either direction, and removes the source
 * copy only after the destination holds the points. MoveLocalToCloudAsync reads the local points
 * and probes any linked server copy. CloudMoveRule then picks a step: upload fresh, refuse, accept
 * the existing copy, or ask before replacing it. A replacement needs a second call with
 * replaceConfirmed set. Uploads go in batches with a running sequence number.
 * MoveCloudToLocalAsync downloads first, saves locally, then deletes the server ride and clears
 * the local link.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

public sealed class TrackMover
{
    private readonly LocalTrackStore _store;
    private readonly ApiClient       _api;

    public TrackMover(LocalTrackStore store, ApiClient api)
    {
        _store = store;
        _api   = api;
    }

    /// <summary>
    /// Points per append call. For example, 450 points go out as batches of 200, 200 and 50, and
    /// sequence numbers 0 through 449 run across the batches.
    /// </summary>
    private const int UploadBatch = 200;

    /// <summary>
    /// Ok true means the destination holds the ride, even when Message reports that the source
    /// could not be removed. NewId is the server id after an upload and the local id after a
    /// download. NeedReplace, together with both point counts, asks the caller to confirm a
    /// replacement.
    /// </summary>
    public readonly record struct MoveResult(bool Ok, string Message, Guid? NewId,
        bool LimitReached = false, RideLimitInfo? LimitInfo = null,
        bool NeedReplace = false, int ServerPoints = 0, int LocalPoints = 0);

    public async Task<MoveResult> MoveLocalToCloudAsync(Guid localId, string title,
        bool replaceConfirmed = false)
    {
        List<LocalPoint> pts;
        try { pts = await _store.GetAllPointsByLocalIdAsync(localId); }
        catch (Exception ex) { return new MoveResult(false, L.F("tmover.err.readLocal", ex.Message), null); }
        // An empty local ride is refused before any server call, so no empty server ride is
        // created.
        if (pts.Count == 0) return new MoveResult(false, L.T("tmover.err.noPoints"), null);

        // Что на сервере, спрашиваем у него.
        Guid? linked = null;
        string? ownTitle = null;
        try
        {
            var key   = localId.ToString();
            // The row is matched by comparing its string LocalId with the Guid's default string
            // form. With no match, linked and ownTitle stay null and the plain upload path runs.
            var mover = (await _store.GetRidesAsync()).FirstOrDefault(r => r.LocalId == key);
            if (Guid.TryParse(mover?.ServerRideId, out var s)) linked = s;
            ownTitle = mover?.Title;
        }
        catch (Exception ex) { return new MoveResult(false, L.F("tmover.err.readLocal", ex.Message), null); }

        if (linked is { } serverCopy)
        {
            // The probe returns the server's state, point count and title. Content is downloaded
            // only when NeedsContent says the counts alone cannot settle the question.
            var (state, serverPoints, serverTitle) = await _api.ProbeRideAsync(serverCopy);
            bool? same = null;
            if (CloudMoveRule.NeedsContent(state, serverPoints, pts.Count))
            {
                List<RidePointDto>? remote = null;
                try { remote = await _api.GetRidePointsAsync(serverCopy, -1); }
                catch { /* не скачалась — same остаётся неизвестным */ }
                // same stays null when no comparison ran, and Decide receives it that way.
                if (remote != null)
                    same = TrackSafeRule.Same(
                        pts.Select(x => new TrackSafeRule.Pt(x.Lat, x.Lon, x.TsUtc, x.Marker)).ToList(),
                        remote.Select(x => new TrackSafeRule.Pt(x.Lat, x.Lon, x.Ts, x.Marker)).ToList());
            }
            var step = CloudMoveRule.Decide(state, serverPoints, pts.Count, same);
            AppLog.Info("TRACK", $"перенос в облако: копия на сервере — {state}, точек там {serverPoints}, здесь {pts.Count}, по содержимому — {(same is { } q ? (q ? "та же" : "другая") : "не сравнивали")} → {step}{(step == CloudMoveStep.AskReplace ? (replaceConfirmed ? ", замена подтверждена" : ", спрашиваю") : "")}");

            switch (step)
            {
                case CloudMoveStep.Upload:
                    break; // ниже — обычный путь
                case CloudMoveStep.CannotCheck:
                    return new MoveResult(false, CloudMoveRule.CannotCheckText, null);
                // The server already holds this ride, so the title is pushed if needed and only
                // the local copy is deleted.
                case CloudMoveStep.AlreadyThere:
                    await SyncTitleAsync(serverCopy, ownTitle, serverTitle);
                    return await DropLocalAsync(localId, serverCopy, CloudMoveRule.AlreadyThereText, L.T("tmover.done.already"));
                case CloudMoveStep.AskReplace:
                    // The first call returns NeedReplace with both counts and changes nothing on
                    // either side.
                    if (!replaceConfirmed)
                        return new MoveResult(false, "", null, NeedReplace: true,
                                              ServerPoints: serverPoints, LocalPoints: pts.Count);
                    return await ReplaceInCloudAsync(localId, serverCopy, pts, serverPoints, ownTitle, serverTitle);
            }
        }

        // Plain upload path, reached when there is no linked server copy or the step is Upload.
        ApiClient.CreateRideResult res;
        try { res = await _api.CreateRideExAsync(title); }
        catch (Exception ex) { return new MoveResult(false, L.F("tmover.err.server", ex.Message), null); }
        // A refusal because of the ride limit is reported separately, so the caller gets
        // LimitInfo.
        if (res.Outcome == ApiClient.CreateRideOutcome.LimitReached)
            return new MoveResult(false, L.T("tmover.err.limit"), null,
                                  LimitReached: true, LimitInfo: res.Limit);
        if (res.Outcome != ApiClient.CreateRideOutcome.Ok || res.Ride == null)
            return new MoveResult(false, L.T("tmover.err.create"), null);

        var serverId = res.Ride.RideId;
        var uploaded = 0;
        Exception? uploadEx = null;
        try
        {
            int seq = 0;
            for (int offset = 0; offset < pts.Count; offset += UploadBatch)
            {
                var batchSrc = pts.GetRange(offset, Math.Min(UploadBatch, pts.Count - offset));
                var batch = new List<RidePointDto>(batchSrc.Count);
                foreach (var p in batchSrc) batch.Add(ToDto(p, seq++));
                var ap = await _api.AppendPointsAsync(serverId, batch);
                // A null append answer stops the upload. The new server ride is deleted so that no
                // partial ride remains, and delete errors are ignored.
                if (ap == null)
                {
                    try { await _api.DeleteRideAsync(serverId); } catch { }
                    return new MoveResult(false, L.T("tmover.err.interrupted"), null);
                }
                uploaded += ap.Inserted;
            }
            // Inserted counts are summed over the batches. Any shortfall, such as 440 of 450, is
            // treated as a failure and the server ride is removed.
            if (uploaded != pts.Count)
            {
                try { await _api.DeleteRideAsync(serverId); } catch { }
                return new MoveResult(false, L.F("tmover.err.partial", uploaded, pts.Count), null);
            }
            // A failure to finish is ignored, since the points were already accepted.
            try { await _api.FinishRideAsync(serverId); }
            catch { }
        }
        catch (Exception ex) { uploadEx = ex; }

        // Any exception thrown in the upload loop ends up here, and the created ride is deleted
        // before the failure is reported.
        if (uploadEx != null)
        {
            try { await _api.DeleteRideAsync(serverId); } catch { }
            return new MoveResult(false, L.F("tmover.err.uploadFailed", uploadEx.Message), null);
        }

        // If the local delete fails, the move still reports success with the server id.
        try { await _store.DeleteRideByLocalIdAsync(localId); }
        catch (Exception ex) { return new MoveResult(true, L.F("tmover.done.localDeleteFailed", ex.Message), serverId); }
        return new MoveResult(true, L.T("tmover.done.up"), serverId);
    }

    /// <summary>
    /// Clears the server ride's points down to zero and re-appends every local point, then finishes
    /// the ride, syncs the title and drops the local copy. Unlike a fresh upload, a failure here
    /// does not delete the server ride; the server is probed again and the message is built from
    /// what it now holds.
    /// </summary>
    private async Task<MoveResult> ReplaceInCloudAsync(Guid localId, Guid serverId,
        List<LocalPoint> pts, int serverBefore, string? ownTitle, string? serverTitle)
    {
        // Errors from the cancel are ignored, so the replacement goes ahead regardless.
        try { CatchUpUploader.Cancel(); } catch { }

        bool cleared = false;
        int uploaded = 0;
        try
        {
            var trim = await _api.TrimRidePointsAsync(serverId, 0);
            // A null trim result leaves cleared false, and nothing is appended.
            if (trim.HasValue)
            {
                cleared = true;
                int seq = 0;
                for (int offset = 0; offset < pts.Count; offset += UploadBatch)
                {
                    var batchSrc = pts.GetRange(offset, Math.Min(UploadBatch, pts.Count - offset));
                    var batch = new List<RidePointDto>(batchSrc.Count);
                    foreach (var p in batchSrc) batch.Add(ToDto(p, seq++));
                    var ap = await _api.AppendPointsAsync(serverId, batch);
                    // The loop stops at a null answer, and the count check below catches the
                    // shortfall.
                    if (ap == null) break;
                    uploaded += ap.Inserted;
                }
            }
        }
        catch { /* разберём по состоянию */ }

        if (!cleared || uploaded != pts.Count)
        {
            // If the probe throws, the state stays Unknown with a count of zero.
            CloudProbe after = CloudProbe.Unknown;
            // Holds the probed server point count, not a sequence number.
            int seq = 0;
            try
            {
                var (st, sp, _) = await _api.ProbeRideAsync(serverId);
                after = st; seq = sp;
            }
            catch { }
            AppLog.Warn("TRACK", $"перенос в облако: замена не дошла — очищено: {cleared}, принято {uploaded} из {pts.Count}, на сервере теперь {after} / {seq}");
            return new MoveResult(false,
                CloudMoveRule.ReplaceBrokenText(after, seq, serverBefore, pts.Count, cleared), null);
        }

        try { await _api.FinishRideAsync(serverId); }
        catch { }

        await SyncTitleAsync(serverId, ownTitle, serverTitle);
        return await DropLocalAsync(localId, serverId, CloudMoveRule.ReplacedText, L.T("tmover.done.replaced"));
    }

    /// <summary>
    /// The running seq replaces the local point's own Seq.
    /// </summary>
    private static RidePointDto ToDto(LocalPoint p, int seq) =>
        new RidePointDto(seq, p.Lat, p.Lon, p.SpeedKmh, p.AccuracyM, p.TsUtc, p.GapReason, p.Marker, p.Confidence);

    private async Task SyncTitleAsync(Guid serverId, string? ownTitle, string? serverTitle)
    {
        // A rename failure is ignored and does not change the move result; the title is trimmed
        // before it is sent.
        if (!CloudMoveRule.SendTitle(ownTitle, serverTitle)) return;
        try { await _api.RenameRideAsync(serverId, ownTitle!.Trim()); }
        catch { }
    }

    /// <summary>
    /// Ok stays true even when the local delete fails, because the server copy is already in place;
    /// doneHead and the error go into the message.
    /// </summary>
    private async Task<MoveResult> DropLocalAsync(Guid localId, Guid serverId, string okText, string doneHead)
    {
        try { await _store.DeleteRideByLocalIdAsync(localId); }
        catch (Exception ex) { return new MoveResult(true,
            L.F("tmover.dropFailed", doneHead, ex.Message), serverId); }
        return new MoveResult(true, okText, serverId);
    }

    /// <summary>
    /// Gets the points onto the device before touching the server. When a linked local ride exists,
    /// KeepServerCopy may save the server version as an extra local ride. Otherwise the points
    /// become a new local ride. The server ride is deleted afterwards; if that delete returns false
    /// or throws, the extra copy is removed again.
    /// </summary>
    public async Task<MoveResult> MoveCloudToLocalAsync(Guid serverRideId, string title, DateTime startedUtc)
    {
        Guid? existing = null;
        // A lookup failure is treated as having no linked local ride.
        try { existing = await _store.FindLocalIdByServerAsync(serverRideId); }
        catch { }

        bool hadLocal = false;
        Guid? extraId = null;
        Guid localId;
        if (existing.HasValue)
        {
            localId = existing.Value;
            hadLocal = true;

            List<RidePointDto>? remote;
            try { remote = await _api.GetRidePointsAsync(serverRideId, -1); }
            catch (Exception ex) { return new MoveResult(false, L.F("tmover.err.downloadKept", ex.Message), null); }
            // A null download changes nothing and reports that the local ride was kept.
            if (remote == null) return new MoveResult(false, L.T("tmover.err.unavailableKept"), null);

            try
            {
                var local      = await _store.GetAllPointsByLocalIdAsync(localId);
                var localRows  = local.Select(x => new TrackSafeRule.Pt(x.Lat, x.Lon, x.TsUtc, x.Marker)).ToList();
                var remoteRows = remote.Select(x => new TrackSafeRule.Pt(x.Lat, x.Lon, x.Ts, x.Marker)).ToList();
                if (TrackSafeRule.KeepServerCopy(localRows, remoteRows, local.Select(x => x.Sent).ToList()))
                {
                    extraId = await _store.CreateLocalFromServerAsync(serverRideId, title + " (версия из облака)", startedUtc,
                        remote.Select(x => new LocalPoint
                        {
                            Seq = x.Seq, Lat = x.Lat, Lon = x.Lon, TsUtc = x.Ts,
                            SpeedKmh = x.Speed, AccuracyM = x.Accuracy, Marker = x.Marker,
                            GapReason = x.GapReason, Confidence = x.Confidence,
                        }).ToList(), false);
                }
            }
            catch (Exception ex) { return new MoveResult(false, L.F("tmover.err.saveCloudCopyFailed", ex.Message), null); }
        }
        else
        {
            // Читаем точки ДО удаления.
            List<RidePointDto>? pts;
            try { pts = await _api.GetRidePointsAsync(serverRideId, -1); }
            catch (Exception ex) { return new MoveResult(false, L.F("tmover.err.download", ex.Message), null); }
            if (pts == null) return new MoveResult(false, L.T("tmover.err.unavailableNotDownloaded"), null);
            // An empty server ride is not turned into an empty local ride.
            if (pts.Count == 0) return new MoveResult(false, L.T("tmover.err.noRemotePoints"), null);

            try
            {
                localId = await _store.CreateLocalFromServerAsync(serverRideId, title, startedUtc,
                    pts.Select(p => new LocalPoint
                    {
                        Seq = p.Seq, Lat = p.Lat, Lon = p.Lon, TsUtc = p.Ts,
                        SpeedKmh = p.Speed, AccuracyM = p.Accuracy, Marker = p.Marker,
                        GapReason = p.GapReason, Confidence = p.Confidence,
                    }).ToList(), true);
            }
            catch (Exception ex) { return new MoveResult(false, L.F("tmover.err.saveLocalFailed", ex.Message), null); }
        }

        try
        {
            // A false answer means the server ride still exists, but the result is still Ok with
            // the local id, because the device now holds the points.
            if (!await _api.DeleteRideAsync(serverRideId))
            {
                // The extra cloud version is dropped because the server still keeps that version.
                if (extraId is { } extra)
                {
                    try { await _store.DeleteRideByLocalIdAsync(extra); }
                    catch { }
                }
                return new MoveResult(true,
                    hadLocal ? L.T("tmover.done.existedServerLeft") : L.T("tmover.done.downloadedServerLeft"),
                    localId);
            }
        }
        catch (Exception ex)
        {
            if (extraId is { } extra)
            {
                try { await _store.DeleteRideByLocalIdAsync(extra); }
                catch { }
            }
            return new MoveResult(true, L.F("tmover.done.serverDeleteFailed", ex.Message), localId);
        }

        // The link is cleared only after the server ride is gone.
        try { await _store.ClearServerLinkAsync(localId); }
        catch (Exception ex) { return new MoveResult(true, L.F("tmover.done.linkNotCleared", ex.Message), localId); }
        // The saved extra copy takes priority in the message, followed by whether a local ride
        // existed before.
        return new MoveResult(true,
            extraId.HasValue
                ? L.F("tmover.done.extraSaved", title + " (версия из облака)")
                : hadLocal ? L.T("tmover.done.existed") : L.T("tmover.done.down"),
            localId);
    }
}
