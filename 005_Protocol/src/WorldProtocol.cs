/*
 * Runs the server side of a world-sync protocol behind one lock: Handle takes the gate, checks the
 * peer and its identity, then either binds a trusted subject or passes the request to Dispatch.
 * Dispatch moves a peer through hello, auth, subscribe, snapshot acknowledgement and ready, and
 * then sends gameplay ops to whichever optional capability interfaces the IWorldData store
 * implements. Shared state under the gate includes head (last applied sequence), writer (writer
 * epoch), tick, the actors map and the visibility index. Store commands return receipts that
 * PublishReceipt folds into head before pushing deltas to live subscriptions. Store fences that
 * disagree with head invalidate every stream. Two paths, ReadNpcs and CheckStreamAuthority,
 * release the gate around store reads and re-check the peer afterwards.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
namespace Zalvono.World.Protocol;
/// <summary>
/// All mutable state is guarded by gate. The exceptions are the timing counters, which use
/// Interlocked so that Timing can read them without the lock.
/// </summary>
public sealed class WorldProtocol
{
    private readonly IWorldData data;
    /// <summary>
    /// Maps an auth ticket to an identity string, and a null return means authentication failed.
    /// When this verifier is absent, the auth op faults with proof_required, and moves are limited
    /// to one cell per axis.
    /// </summary>
    private readonly Func<string, string>? verifyTicket;
    private readonly ProtocolOptions options;
    /// <summary>
    /// Host for dedicated battle fields. When it is null, fieldAdmission reports field_unavailable
    /// and encounter starts go to the plain StartEncounter path.
    /// </summary>
    private readonly IDedicatedFields? fields;
    private readonly VisibilityIndex index;
    /// <summary>
    /// Incremented by Advance on each published step and passed with every delta that streams
    /// receive.
    /// </summary>
    private long tick;
    /// <summary>
    /// Sequence of the last store change this instance has published; store fences are compared
    /// against it.
    /// </summary>
    private long head;
    /// <summary>
    /// Writer epoch adopted at subscribe or checked at Bind. It stays 0 until the first subscribe,
    /// and while it is 0 VerifyFence accepts any fence.
    /// </summary>
    private long writer;
    /// <summary>
    /// Cumulative counters reported by Timing. Tick values are Stopwatch ticks, not milliseconds.
    /// </summary>
    private long requests;
    private long waitTicks;
    private long authorityChecks;
    private long authorityTicks;
    /// <summary>
    /// Holds the peer currently bound to each actor id. A replaced peer still holds its Session,
    /// but ReferenceEquals checks against this map detect that it is stale and reject it.
    /// </summary>
    private readonly Dictionary<string, WorldPeer> actors = new(StringComparer.Ordinal);
    private readonly object gate = new();
    /// <summary>
    /// With no ticket verifier, the only way to authenticate is the trustedSubject argument to
    /// Handle.
    /// </summary>
    public WorldProtocol(IWorldData data,
        ProtocolOptions options) : this(data, null, options) { }
    /// <summary>
    /// Chains to the main constructor first, so the options are validated before fields is set.
    /// </summary>
    public WorldProtocol(IWorldData data, ProtocolOptions options,
        IDedicatedFields fields) : this(data, null, options)
    {
        this.fields = fields;
    }
    /// <summary>
    /// Rejects out-of-range options before any state is built, so the index and the streams can
    /// rely on positive limits.
    /// </summary>
    public WorldProtocol(IWorldData data, Func<string, string>? verifyTicket,
        ProtocolOptions? options = null)
    {
        this.data = data;
        this.verifyTicket = verifyTicket;
        this.options = options ?? new ProtocolOptions();
        var o = this.options;
        // Hysteresis must be less than half of CellSize. For example, CellSize 10 accepts
        // Hysteresis up to 4, because 2*5 = 10 fails the check. The multiply is done in long so a
        // large Hysteresis cannot overflow.
        if (o.CellSize < 1 || o.Hysteresis < 0 || 2L * o.Hysteresis >= o.CellSize ||
            o.MaxReplayBytes < 1 || o.MaxDeltaBytes < 1 ||
            o.MaxSnapshotEntities < 1 || o.MaxSnapshotBytes < 1 ||
            o.MaxConcurrentJoins < 1 || o.MaxSnapshotAttempts < 1 ||
            o.MaxReplayAge <= TimeSpan.Zero || o.MaxJoinAge <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options));
        index = new(o);
    }
    /// <summary>
    /// A peer connected without an identity callback skips the mid-session identity checks but can
    /// never pass HasLiveProof.
    /// </summary>
    public WorldPeer Connect() => new(this, null);
    public WorldPeer Connect(Func<bool>? currentIdentity) => new(this, currentIdentity);
    /// <summary>
    /// Entry point for every request. Lock wait is measured from before the lock is taken. A
    /// non-null trustedSubject binds the peer directly instead of dispatching the request. Only
    /// ProtocolFault is turned into an error reply; other exceptions propagate to the caller.
    /// </summary>
    internal JsonElement Handle(WorldPeer peer, JsonElement request,
        string? trustedSubject = null)
    {
        long entered = Stopwatch.GetTimestamp();
        lock (gate)
        {
            // Interlocked is used even inside the gate because Timing reads these counters without
            // taking the lock.
            Interlocked.Add(ref waitTicks, Stopwatch.GetTimestamp() - entered);
            Interlocked.Increment(ref requests);
            try
            {
                if (peer.Closed) throw new ProtocolFault("closed");
                var session = peer.Session;
                // A peer whose actor has since been bound to another connection is refused on
                // every request.
                if (session is not null && !ReferenceEquals(
                    actors.GetValueOrDefault(session.ActorId), peer))
                    throw new ProtocolFault("stale_session");
                // The identity callback is only consulted once the peer has a session or is about
                // to bind one, so hello and auth before binding skip it.
                if ((peer.Session is not null || trustedSubject is not null)
                    && peer.CurrentIdentity is not null && !peer.CurrentIdentity())
                    throw new ProtocolFault("steam_proof_lost");
                if (trustedSubject is not null)
                {
                    var result = Bind(peer, trustedSubject);
                    // Only an all-digit subject (NumberStyles.None allows no sign or whitespace)
                    // sets VerifiedSteamId. Otherwise the id is left unchanged, and a zero id
                    // keeps HasLiveProof false.
                    if (ulong.TryParse(trustedSubject, NumberStyles.None,
                        CultureInfo.InvariantCulture, out var subject))
                        peer.VerifiedSteamId = subject;
                    return result;
                }
                return Dispatch(peer, request);
            }
            catch (ProtocolFault fault)
            {
                // Storage and writer faults mean the published head can no longer be trusted, so
                // every subscription is invalidated before the error is returned. The code match
                // ignores case.
                if (fault.Code.Equals("storage_unavailable",
                    StringComparison.OrdinalIgnoreCase) ||
                    fault.Code.Equals("storage_error",
                    StringComparison.OrdinalIgnoreCase) ||
                    fault.Code.Equals("stale_writer",
                    StringComparison.OrdinalIgnoreCase))
                    InvalidateStreams();
                return Wire.Json(new
                {
                    ok = false,
                    type = "error",
                    code = fault.Code
                });
            }
        }
    }
    /// <summary>
    /// Runs admin-driven gameplay actions. It needs protocol 5, an administration store, live proof
    /// on the issuer and a non-empty GUID command id for idempotency.
    /// </summary>
    private JsonElement AdminGameplay(WorldPeer peer, ActorSession actor,
        JsonElement request)
    {
        if (peer.Version != 5 || data is not IWorldAdministration administration)
            throw new ProtocolFault("version_required");
        if (!HasLiveProof(peer)) throw new ProtocolFault("proof_required");
        if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
            "D", out var id) || id == Guid.Empty)
            throw new ProtocolFault("invalid_command_id");
        var action = Wire.Str(request, "action", 128);
        var itemId = "";
        bool? enabled = null;
        var quantity = 0;
        // Defaults the target to the issuer, which the personal actions rely on. The targeted
        // actions overwrite it further down.
        var target = Guid.Parse(actor.ActorId);
        // Each action lists exactly which request fields it accepts. Any action not named here
        // faults before the store is touched.
        switch (action)
        {
            case "teleportTo" or "bring":
                Wire.Fields(request, "action", "commandId", "targetActorId"); break;
            case "grantGold":
                Wire.Fields(request, "action", "commandId", "targetActorId",
                    "quantity"); break;
            case "grantItem":
                Wire.Fields(request, "action", "commandId", "targetActorId",
                    "quantity", "itemId"); break;
            case "personalGold":
                Wire.Fields(request, "action", "commandId", "quantity"); break;
            case "personalItem":
                Wire.Fields(request, "action", "commandId", "quantity",
                    "itemId"); break;
            case "setPersonalMode":
                Wire.Fields(request, "action", "commandId", "enabled");
                var switchValue = Wire.Get(request, "enabled");
                // The enabled flag must be a JSON boolean; numbers and strings are refused.
                if (switchValue.ValueKind is not (JsonValueKind.True or
                    JsonValueKind.False)) throw new ProtocolFault("invalid_message");
                enabled = switchValue.GetBoolean(); break;
            default:
                throw new ProtocolFault("invalid_admin_action");
        }
        if (action is "teleportTo" or "bring" or "grantGold" or "grantItem")
            if (!Guid.TryParseExact(Wire.Str(request, "targetActorId", 128),
                "D", out target) || target == Guid.Empty)
                throw new ProtocolFault("invalid_message");
        if (action is "grantGold" or "grantItem" or "personalGold" or "personalItem")
            quantity = Wire.Int(request, "quantity");
        if (action is "grantItem" or "personalItem")
            itemId = Wire.Str(request, "itemId", 128);
        // Looks up the target using the lowercase "D" GUID form that session actor ids are matched
        // against.
        var recipient = actors.GetValueOrDefault(target.ToString("D"));
        // The recipient's session epoch goes to the store only when its stream is ready, not
        // overflowed, and its proof is live. Otherwise null is passed, telling the store there is
        // no connected recipient to fence against.
        var recipientReady = recipient?.Stream is { Ready: true, Overflow: false }
            && HasLiveProof(recipient);
        var expected = recipientReady ? recipient!.Session.SessionEpoch : (long?)null;
        var result = administration.AdminGameplay(actor, id, action, target,
            expected, quantity, itemId, enabled);
        var seq = result.GetProperty("appliedSeq").GetInt64();
        var replay = result.GetProperty("replay").GetBoolean();
        // Deltas are pushed only for a fresh receipt. A replayed command just reports its earlier
        // result.
        if (PublishReceipt(seq, replay))
        {
            if (action is "teleportTo" or "bring")
            {
                // Teleport results carry the moved actor and its landing coordinates. The index is
                // updated first so that each PositionChanged call sees the new cell, and cache is
                // shared by ref across the loop.
                var moved = index.Owner(result.GetProperty("movedActor").GetString()!) with
                {
                    X = Wire.Int(result, "x"),
                    Y = Wire.Int(result, "y")
                };
                index.Put(moved);
                JsonElement cache = default;
                foreach (var nearby in actors.Values)
                    LiveStream(nearby)?.PositionChanged(index, moved, head, tick, ref cache);
            }
            else if (action is "grantItem" or "personalItem" && recipient is not null)
                LiveStream(recipient)?.ItemChanged(head, tick, itemId, null,
                    Wire.Int(result, "stack"), Wire.Int(result, "balance"));
            else if (action is "grantGold" or "personalGold" && recipient is not null)
                LiveStream(recipient)?.GoldChanged(head, tick,
                    Wire.Int(result, "balance"), false);
            // The issuer gets an issuerBalance update unless it is also the recipient of a grant
            // or personal action, where the item or gold update above already reached its stream.
            if (recipient != peer ||
                action is "teleportTo" or "bring" or "setPersonalMode")
                LiveStream(peer)?.GoldChanged(head, tick,
                    Wire.Int(result, "issuerBalance"), false);
        }
        return Wire.Json(new
        {
            ok = true,
            type = "adminGameplay",
            commandId = id,
            action,
            appliedSeq = seq,
            replay,
            personalMode = result.GetProperty("personalMode").GetBoolean(),
            landing = result.GetProperty("landing")
        });
    }
    /// <summary>
    /// All four conditions must hold. A peer without an identity callback, without a session, or
    /// with a zero verified id never has live proof.
    /// </summary>
    private static bool HasLiveProof(WorldPeer peer) => !peer.Closed
        && peer.Session is not null && peer.VerifiedSteamId != 0
        && peer.CurrentIdentity?.Invoke() == true;
    /// <summary>
    /// Handles admin status, resolve, roster and the kick, ban, grant, revoke and unban actions.
    /// None of these needs a subscription.
    /// </summary>
    private JsonElement Administration(WorldPeer peer, ActorSession actor,
        string op, JsonElement request)
    {
        // Parses a non-empty "D"-form GUID from the named field, or faults with invalid_message.
        Guid Id(string name)
        {
            if (!Guid.TryParseExact(Wire.Str(request, name, 128), "D", out var id) ||
                id == Guid.Empty) throw new ProtocolFault("invalid_message");
            return id;
        }
        if (peer.Version != 5 || data is not IWorldAdministration administration)
            throw new ProtocolFault("version_required");
        if (!HasLiveProof(peer)) throw new ProtocolFault("proof_required");
        if (op == "adminStatus") { Wire.Fields(request); return administration.AdminStatus(actor); }
        if (op == "adminResolve")
        {
            // The resolve lookup key is read as a string of at most 17 characters and passed to
            // the store unchanged.
            Wire.Fields(request, "steamId");
            return Wire.Json(new { ok = true, type = op,
                actorId = administration.AdminResolve(actor,
                    Wire.Str(request, "steamId", 17))
            });
        }
        if (op == "adminRoster")
        {
            Wire.Fields(request, "afterActorId");
            // Any role other than "player" may list the roster.
            if (administration.AdminRole(actor) == "player")
                throw new ProtocolFault("forbidden");
            // Online means bound with live proof. Each such peer's actor id is parsed as a GUID
            // for the store.
            var online = actors.Values.Where(HasLiveProof)
                .Select(p => Guid.Parse(p.Session.ActorId)).ToArray();
            return administration.AdminRoster(actor, online,
                request.TryGetProperty("afterActorId", out _) ? Id("afterActorId") : null);
        }
        var action = Wire.Str(request, "action", 128);
        var commandId = Id("commandId");
        var targetId = Id("targetActorId");
        var reason = "";
        var duration = 0;
        if (action is "kick" or "ban")
        {
            // Only ban accepts durationMinutes, so a kick always passes a duration of 0.
            Wire.Fields(request, action == "kick"
                ? new[] { "action", "commandId", "targetActorId", "reason" }
                : new[] { "action", "commandId", "targetActorId", "reason",
                    "durationMinutes" });
            if (request.TryGetProperty("reason", out var rawReason))
            {
                // The optional reason must be a string of at most 256 characters with no control
                // characters.
                if (rawReason.ValueKind != JsonValueKind.String ||
                    rawReason.GetString() is not { Length: <= 256 } text ||
                    text.Any(char.IsControl))
                    throw new ProtocolFault("invalid_admin_action");
                reason = text;
            }
            if (request.TryGetProperty("durationMinutes", out _))
                duration = Wire.Int(request, "durationMinutes");
        }
        else
        {
            Wire.Fields(request, "action", "commandId", "targetActorId");
            if (action is not ("grant" or "revoke" or "unban"))
                throw new ProtocolFault("invalid_admin_action");
        }
        var target = actors.GetValueOrDefault(targetId.ToString("D"));
        // The target's session epoch is sent only when the target is connected with live proof.
        var expected = target is not null && HasLiveProof(target)
            ? target.Session.SessionEpoch
            : (long?)null;
        var replay = administration.AdminAction(actor, commandId, action,
            targetId, reason, duration, expected);
        // A fresh kick or ban closes the target's connection immediately, which removes it from
        // actors and the index, and then fires its eviction callback. Close re-enters the gate
        // this thread already holds.
        if (!replay && action is "kick" or "ban" && target is not null)
        {
            Close(target);
            target.OnEvicted?.Invoke();
        }
        return Wire.Json(new { ok = true, type = op, commandId, action,
            targetActorId = targetId, replay });
    }
    /// <summary>
    /// Handles fleet reads and ship commands on protocol 5. Each command is packed into a small
    /// JSON body for IFleetWorldData.FleetCommand.
    /// </summary>
    private JsonElement Fleet(WorldPeer peer, ActorSession actor, Subscription stream,
        string op, JsonElement request)
    {
        if (peer.Version != 5 || data is not IFleetWorldData fleets)
            throw new ProtocolFault("version_required");
        // The error code depends on the field, so a bad ship id and a bad command id can be told
        // apart.
        Guid Id(string field)
        {
            if (!Guid.TryParseExact(Wire.Str(request, field, 128),
                "D", out var id) || id == Guid.Empty)
                throw new ProtocolFault(field == "shipId"
                    ? "invalid_ship" : "invalid_command_id");
            return id;
        }
        if (op == "fleetStatus")
        {
            Wire.Fields(request);
            var status = fleets.ReadFleet(actor.ActorId, actor.SessionEpoch,
                stream.VisiblePartyIds());
            // The status read must come from the current writer. A sequence gap invalidates
            // streams, and the overflow check then turns that into resync_required.
            VerifyFence(new(status.GetProperty("writerEpoch").GetInt64(),
                status.GetProperty("appliedSeq").GetInt64()));
            if (stream.Overflow) throw new ProtocolFault("resync_required");
            return Wire.Json(new { ok = true, type = op, ship = status });
        }
        JsonElement command;
        if (op == "buyShip")
        {
            Wire.Fields(request, "commandId", "portId", "hullId",
                "acceptedPrice", "offerId");
            var acceptedPrice = Wire.Int(request, "acceptedPrice");
            if (acceptedPrice <= 0) throw new ProtocolFault("invalid_price");
            var port = Wire.Str(request, "portId", 128);
            var hull = Wire.Str(request, "hullId", 128);
            if (request.TryGetProperty("offerId", out _))
            {
                var offerId = Wire.Str(request, "offerId", 64);
                // When an offerId is present it must be exactly 64 lowercase hex characters.
                // Uppercase or shorter values fault with invalid_offer.
                if (offerId.Length != 64 || offerId.Any(ch => !char.IsAsciiHexDigitLower(ch)))
                    throw new ProtocolFault("invalid_offer");
                command = Wire.Json(new { portId = port, hullId = hull,
                    acceptedPrice, offerId });
            }
            else
                command = Wire.Json(new { portId = port, hullId = hull, acceptedPrice });
        }
        else if (op is "loadShip" or "unloadShip")
        {
            Wire.Fields(request, "commandId", "shipId", "itemId", "quantity");
            var quantity = Wire.Int(request, "quantity");
            if (quantity <= 0) throw new ProtocolFault("invalid_quantity");
            command = Wire.Json(new { shipId = Id("shipId"),
                itemId = Wire.Str(request, "itemId", 128), quantity });
        }
        else if (op == "dockShip")
        {
            Wire.Fields(request, "commandId", "shipId", "portId");
            command = Wire.Json(new { shipId = Id("shipId"),
                portId = Wire.Str(request, "portId", 128) });
        }
        else
        {
            Wire.Fields(request, "commandId", "shipId");
            command = Wire.Json(new { shipId = Id("shipId") });
        }
        // The command id is parsed after the body, so a malformed shipId reports invalid_ship even
        // when the command id is also bad.
        var commandId = Id("commandId");
        var result = fleets.FleetCommand(actor.ActorId, actor.SessionEpoch,
            commandId, op, command);
        if (PublishReceipt(result.AppliedSeq, result.Replayed))
        {
            if (op == "buyShip")
                LiveStream(peer)?.GoldChanged(head, tick, result.Balance, false);
            else if (op is "loadShip" or "unloadShip")
                LiveStream(peer)?.ItemChanged(head, tick,
                    Wire.Str(command, "itemId", 128), null, result.Bag,
                    result.Balance);
            else
            {
                // Docking or departing changes position, ship hull and settlement, so the world is
                // re-read to get them. A failed read invalidates all streams before the exception
                // is rethrown.
                WorldView freshWorld;
                try { freshWorld = data.Read(actor.ActorId, actor.SessionEpoch); }
                catch { InvalidateStreams(); throw; }
                VerifyFence(new(freshWorld.WriterEpoch, freshWorld.AppliedSeq));
                var offers = freshWorld.RecruitOffers;
                // Single requires exactly one party for the actor in the fresh view and throws
                // otherwise.
                var self = freshWorld.Parties.Single(p => p.ActorId == actor.ActorId);
                // The index entry takes its coordinates from the command result and its hull and
                // model from the fresh read. It is then broadcast to nearby streams and the peer's
                // settlement view.
                var owner = index.Owner(actor.ActorId) with
                {
                    X = result.X,
                    Y = result.Y,
                    ShipHull = self.ShipHull,
                    ShipModel = self.ShipModel
                };
                index.Put(owner);
                JsonElement cache = default;
                foreach (var nearby in actors.Values)
                    LiveStream(nearby)?.PositionChanged(index, owner, head, tick, ref cache);
                LiveStream(peer)?.SettlementChanged(head, tick,
                    result.CurrentSettlementId, offers);
            }
        }
        return Wire.Json(new
        {
            ok = true,
            type = op,
            commandId,
            appliedSeq = result.AppliedSeq,
            shipId = result.ShipId,
            replay = result.Replayed
        });
    }
    /// <summary>
    /// Serves hero progress reads, point allocation and admin skill-XP grants. Each fresh change
    /// invalidates the affected streams instead of sending a targeted delta.
    /// </summary>
    private JsonElement Progress(WorldPeer peer, ActorSession actor,
        Subscription stream, string op, JsonElement request)
    {
        if (peer.Version != 5 || data is not IHeroProgress progress)
            throw new ProtocolFault("version_required");
        if (op == "heroProgress")
        {
            Wire.Fields(request);
            var state = progress.ReadHeroProgress(actor);
            VerifyFence(new(Wire.Number(state, "writerEpoch"),
                Wire.Number(state, "appliedSeq")));
            if (stream.Overflow) throw new ProtocolFault("resync_required");
            return Wire.Json(new { ok = true, type = op, view = state });
        }
        if (op == "allocateHeroPoints")
        {
            if (data is not IHeroAllocation allocation)
                throw new ProtocolFault("version_required");
            if (!HasLiveProof(peer)) throw new ProtocolFault("proof_required");
            Wire.Fields(request, "commandId", "expectedRevision", "attributes",
                "focus");
            if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
                "D", out var commandId) || commandId == Guid.Empty)
                throw new ProtocolFault("invalid_command_id");
            // At most 6 attribute entries and 21 focus entries are accepted; Points enforces these
            // limits.
            var attributes = Points(request, "attributes", 6);
            var focus = Points(request, "focus", 21);
            var allocated = allocation.AllocateHeroPoints(actor, commandId,
                Wire.Number(request, "expectedRevision"), attributes, focus);
            // A fresh allocation invalidates the peer's whole stream, so its next poll carries a
            // full refresh.
            if (PublishReceipt(allocated.seq, allocated.replay))
                LiveStream(peer)?.Invalidate();
            return Wire.Json(new { ok = true, type = op, commandId,
                appliedSeq = allocated.seq, replay = allocated.replay });
        }
        // Any op routed here other than the two above is adminGrantSkillXp, which needs live proof
        // and an administration store.
        if (!HasLiveProof(peer) || data is not IWorldAdministration administration)
            throw new ProtocolFault("proof_required");
        Wire.Fields(request, "commandId", "targetActorId", "skillId", "rawXp");
        if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
            "D", out var id) || id == Guid.Empty)
            throw new ProtocolFault("invalid_command_id");
        if (!Guid.TryParseExact(Wire.Str(request, "targetActorId", 128),
            "D", out var target) || target == Guid.Empty)
            throw new ProtocolFault("invalid_message");
        if (administration.AdminRole(actor) == "player")
            throw new ProtocolFault("forbidden");
        var recipient = actors.GetValueOrDefault(target.ToString("D"));
        var recipientReady = recipient?.Stream is { Ready: true, Overflow: false }
            && HasLiveProof(recipient);
        // The recipient's epoch is passed only when its stream is ready and its proof is live, as
        // in AdminGameplay.
        var expected = recipientReady ? recipient!.Session.SessionEpoch : (long?)null;
        var result = progress.AdminGrantSkillXp(actor, id, target, expected,
            Wire.Str(request, "skillId", 128), Wire.Int(request, "rawXp"));
        if (PublishReceipt(result.seq, result.replay))
        {
            LiveStream(peer)?.Invalidate();
            if (recipient is not null && recipient != peer)
                LiveStream(recipient)?.Invalidate();
        }
        return Wire.Json(new { ok = true, type = op, commandId = id,
            appliedSeq = result.seq, replay = result.replay });
    }

    /// <summary>
    /// Validates an allocation map. It must be a JSON object with at most limit distinct names of 1
    /// to 128 characters, each mapped to a positive Int32. A repeated name faults, as does a
    /// seventh entry when limit is 6, because seen.Count then reaches 7. The original element is
    /// returned unchanged.
    /// </summary>
    private static JsonElement Points(JsonElement body, string name, int limit)
    {
        var value = Wire.Get(body, name);
        if (value.ValueKind != JsonValueKind.Object)
            throw new ProtocolFault("invalid_allocation");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in value.EnumerateObject())
            if (!seen.Add(item.Name) || seen.Count > limit ||
                item.Name.Length is 0 or > 128 ||
                item.Value.ValueKind != JsonValueKind.Number ||
                !item.Value.TryGetInt32(out var points) || points <= 0)
                throw new ProtocolFault("invalid_allocation");
        return value;
    }
    /// <summary>
    /// Reads NPC parties for the stream's current epoch, starting after the client's cursor.
    /// </summary>
    private JsonElement NpcParties(WorldPeer peer, ActorSession actor,
        Subscription stream, JsonElement request)
    {
        if (peer.Version != 5 || data is not INativeNpcData npcData)
            throw new ProtocolFault("version_required");
        Wire.Fields(request, "streamEpoch", "after");
        if (Wire.Str(request, "streamEpoch", 128) != stream.Epoch)
            throw new ProtocolFault("stale_stream");
        return ReadNpcs(peer, actor, stream, npcData, Wire.Number(request, "after"));
    }

    /// <summary>Reads the NPC parties around the stream's center without holding
    /// the gate. The peer and the center are checked again after each unlocked
    /// section.</summary>
    private JsonElement ReadNpcs(WorldPeer peer, ActorSession actor,
        Subscription stream, INativeNpcData npc, long after)
    {
        // Runs after the gate is re-entered. It confirms the peer is still open and bound, its
        // stream was not replaced, and the stream has not overflowed. The identity callback is
        // only re-run after the final unlocked section.
        void CheckPeer(bool checkProof)
        {
            if (peer.Closed || !ReferenceEquals(actors.GetValueOrDefault(
                actor.ActorId), peer))
                throw new ProtocolFault("stale_session");
            if (checkProof && peer.CurrentIdentity is not null
                && !peer.CurrentIdentity())
                throw new ProtocolFault("steam_proof_lost");
            if (!ReferenceEquals(peer.Stream, stream))
                throw new ProtocolFault("stale_stream");
            stream.Expire();
            if (stream.Overflow) throw new ProtocolFault("resync_required");
        }
        // Captures head, the stream center and the actor's own party before releasing the gate, so
        // changes made while the gate was released can be detected.
        var optimisticHead = head;
        var expectedCenter = stream.Center;
        var expectedParty = index.Owner(actor.ActorId);
        // The caller holds gate through Handle's lock statement. The finally re-enters it even if
        // the read throws, which keeps that lock's own exit balanced.
        Monitor.Exit(gate);
        NpcArea area;
        try
        {
            area = npc.ReadNativeParties(actor, expectedCenter.X, expectedCenter.Y);
        }
        finally { Monitor.Enter(gate); }
        CheckPeer(false);
        var currentParty = index.Owner(actor.ActorId);
        // Re-reads under the gate if the center or own position moved, or if the unlocked read's
        // head falls outside optimisticHead to head. For example, with a captured head of 40 and a
        // current head of 42, an area head of 41 is kept, while 39 or 43 forces the re-read.
        if (stream.Center != expectedCenter ||
            currentParty.X != expectedParty.X || currentParty.Y != expectedParty.Y ||
            area.Head < optimisticHead || area.Head > head)
        {
            expectedCenter = stream.Center;
            area = npc.ReadNativeParties(actor, expectedCenter.X, expectedCenter.Y);
            // The locked re-read is fenced against the current writer, so a writer change faults
            // with stale_writer.
            VerifyFence(new(writer, area.Head));
            if (stream.Overflow) throw new ProtocolFault("resync_required");
        }
        Monitor.Exit(gate);
        JsonElement payload;
        // Reply is built outside the gate, but under the NPC tracker's own lock, so two replies
        // for one stream cannot interleave.
        try { lock (stream.Npcs) payload = stream.Npcs.Reply(area, expectedCenter,
            stream.Epoch, after, options.MaxDeltaBytes); }
        finally { Monitor.Enter(gate); }
        CheckPeer(checkProof: true);
        // If the center moved while the reply was being built, the payload no longer matches the
        // stream and the client must resync.
        if (stream.Center != expectedCenter) throw new ProtocolFault("resync_required");
        return payload;
    }
    /// <summary>
    /// Reads or chooses the hero's culture on protocol 5. A fresh choice invalidates this stream so
    /// that the next delta is rebuilt in full.
    /// </summary>
    private JsonElement Culture(WorldPeer peer, ActorSession actor,
        Subscription stream, string op, JsonElement request)
    {
        if (peer.Version != 5 || data is not IPlayerCulture culture)
            throw new ProtocolFault("version_required");
        if (op == "heroCulture")
        {
            Wire.Fields(request);
            var view = culture.ReadPlayerCulture(actor);
            VerifyFence(new(view.WriterEpoch, view.AppliedSeq));
            if (stream.Overflow) throw new ProtocolFault("resync_required");
            return Wire.Json(new
            {
                ok = true,
                type = op,
                cultureId = view.CultureId,
                allowed = view.Allowed,
                appliedSeq = view.AppliedSeq
            });
        }
        Wire.Fields(request, "commandId", "cultureId");
        if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
            "D", out var commandId) || commandId == Guid.Empty)
            throw new ProtocolFault("invalid_command_id");
        var receipt = culture.ChoosePlayerCulture(actor, commandId,
            Wire.Str(request, "cultureId", 128));
        if (PublishReceipt(receipt.AppliedSeq, receipt.Replay))
            stream.Invalidate();
        return Wire.Json(new
        {
            ok = true,
            type = op,
            commandId,
            appliedSeq = receipt.AppliedSeq,
            replay = receipt.Replay
        });
    }
    /// <summary>
    /// Pages player market lots and runs list, buy and cancel commands through IPlayerMarketData.
    /// </summary>
    private JsonElement PlayerMarket(WorldPeer peer, ActorSession actor,
        Subscription stream, string op, JsonElement request)
    {
        Guid Id(string field)
        {
            return Guid.TryParseExact(Wire.Str(request, field, 128),
                "D", out var id) && id != Guid.Empty ? id : throw new ProtocolFault(
                field == "lotId" ? "invalid_lot" : "invalid_command_id");
        }
        if (peer.Version != 5 || data is not IPlayerMarketData market)
            throw new ProtocolFault("version_required");
        if (op == "marketLots")
        {
            Wire.Fields(request, "afterSeq", "limit", "mineOnly");
            // afterSeq defaults to 0 and limit to 20. Negative cursors and limits outside 1 to 50
            // fault with invalid_market_page.
            var afterSeq = request.TryGetProperty("afterSeq", out _) ? Wire.Number(request, "afterSeq") : 0;
            var limit = request.TryGetProperty("limit", out _) ? Wire.Int(request, "limit") : 20;
            var mineOnly = false;
            if (request.TryGetProperty("mineOnly", out var mine))
            {
                if (mine.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new ProtocolFault("invalid_message");
                mineOnly = mine.GetBoolean();
            }
            if (afterSeq < 0 || limit is < 1 or > 50)
                throw new ProtocolFault("invalid_market_page");
            var page = market.PlayerLots(actor, afterSeq, limit, mineOnly);
            VerifyFence(new(page.GetProperty("writerEpoch").GetInt64(),
                page.GetProperty("appliedSeq").GetInt64()));
            if (stream.Overflow) throw new ProtocolFault("resync_required");
            return Wire.Json(new
            {
                ok = true,
                type = op,
                townId = page.GetProperty("townId"),
                appliedSeq = page.GetProperty("appliedSeq"),
                lots = page.GetProperty("lots"),
                nextAfterSeq = page.GetProperty("nextAfterSeq")
            });
        }
        JsonElement command;
        string action;
        switch (op)
        {
            case "listMarketLot":
                Wire.Fields(request, "commandId", "itemId", "modifierId", "quantity",
                    "unitPrice");
                command = Wire.Json(new
                {
                    itemId = Wire.Str(request, "itemId", 128),
                    modifierId = Wire.Modifier(request),
                    quantity = Wire.Int(request, "quantity"),
                    unitPrice = Wire.Int(request, "unitPrice")
                });
                action = "list";
                break;
            case "buyMarketLot":
                Wire.Fields(request, "commandId", "lotId", "quantity",
                    "acceptedUnitPrice");
                command = Wire.Json(new
                {
                    lotId = Id("lotId"),
                    quantity = Wire.Int(request, "quantity"),
                    acceptedUnitPrice = Wire.Int(request, "acceptedUnitPrice")
                });
                action = "buy";
                break;
            // cancelMarketLot is the only remaining op routed here, so it takes the default
            // branch.
            default:
                Wire.Fields(request, "commandId", "lotId");
                command = Wire.Json(new { lotId = Id("lotId") });
                action = "cancel";
                break;
        }
        // The command id is parsed after the body, so a bad lotId reports invalid_lot first.
        var commandId = Id("commandId");
        var result = market.PlayerLotCommand(actor, commandId, action, command);
        if (PublishReceipt(result.AppliedSeq, result.Replay))
        {
            LiveStream(peer)?.ItemChanged(head, tick, result.ItemId,
                result.ModifierId, result.Bag, result.Balance);
            // On a buy, the seller gets a gold update if it is connected. The store result is
            // expected to carry SellerBalance for buys.
            if (action == "buy" && actors.TryGetValue(result.Seller.ToString("D"),
                out var seller))
                LiveStream(seller)?.GoldChanged(head, tick,
                    result.SellerBalance!.Value, false);
        }
        return Wire.Json(new
        {
            ok = true,
            type = op,
            commandId,
            lotId = result.LotId,
            itemId = result.ItemId,
            modifierId = result.ModifierId,
            remaining = result.Remaining,
            unitPrice = result.UnitPrice,
            appliedSeq = result.AppliedSeq,
            replay = result.Replay
        });
    }
    /// <summary>
    /// Serves special recruiter offers and the meet and recruit commands. Unlike most reads, the
    /// offers read also requires live proof.
    /// </summary>
    private JsonElement SpecialRecruiter(WorldPeer peer, ActorSession actor,
        Subscription stream, string op, JsonElement request)
    {
        if (peer.Version != 5 || data is not ISpecialRecruiters recruiters)
            throw new ProtocolFault("version_required");
        if (!HasLiveProof(peer)) throw new ProtocolFault("proof_required");
        if (op == "specialRecruitOffers")
        {
            Wire.Fields(request);
            var status = recruiters.ReadSpecialRecruiter(actor);
            VerifyFence(new(Wire.Number(status, "writerEpoch"),
                Wire.Number(status, "appliedSeq")));
            if (stream.Overflow) throw new ProtocolFault("resync_required");
            return Wire.Json(new { ok = true, type = op, view = status });
        }
        var meeting = op == "meetSpecialRecruiter";
        if (meeting)
            Wire.Fields(request, "commandId", "townId", "npcId", "locationId");
        else
            Wire.Fields(request, "commandId", "townId", "npcId", "locationId",
                "troopId", "quantity", "acceptedUnitPrice");
        if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
            "D", out var commandId) || commandId == Guid.Empty)
            throw new ProtocolFault("invalid_command_id");
        // A meeting passes a null troop and zeros for quantity and price. Only recruiting reads
        // those fields.
        var troop = meeting ? null : Wire.Str(request, "troopId", 128);
        var result = recruiters.SpecialRecruiterCommand(actor, commandId,
            meeting ? "meet" : "recruit", Wire.Str(request, "townId", 128),
            Wire.Str(request, "npcId", 128), Wire.Str(request, "locationId", 128),
            troop, meeting ? 0 : Wire.Int(request, "quantity"),
            meeting ? 0 : Wire.Int(request, "acceptedUnitPrice"));
        if (PublishReceipt(result.AppliedSeq, result.Replay))
        {
            // A meeting updates only the gold balance. A recruit sends the troop change via
            // HouseRecruited.
            if (meeting)
                LiveStream(peer)?.GoldChanged(head, tick, result.Balance, false);
            else
                LiveStream(peer)?.HouseRecruited(head, tick, troop!, result);
        }
        return Wire.Json(new { ok = true, type = op, commandId,
            appliedSeq = result.AppliedSeq, replay = result.Replay });
    }
    /// <summary>
    /// Reports story status or starts a story. The store's JSON reply is returned as is.
    /// </summary>
    private JsonElement Story(WorldPeer peer, ActorSession actor,
        string op, JsonElement request)
    {
        if (peer.Version != 5 || data is not IStoryControl stories)
            throw new ProtocolFault("version_required");
        if (!HasLiveProof(peer)) throw new ProtocolFault("proof_required");
        if (op == "storyStatus") { Wire.Fields(request); return stories.StoryStatus(actor); }
        Wire.Fields(request, "commandId", "storyId", "allowRobbDeath");
        if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
            "D", out var id) || id == Guid.Empty)
            throw new ProtocolFault("invalid_command_id");
        var story = Wire.Str(request, "storyId", 90);
        var allow = false;
        // The allow flag may only appear for one particular story id and must be a JSON boolean.
        // When the property is absent, value is default with kind Undefined, so allow stays false.
        if (request.TryGetProperty("allowRobbDeath", out var value) &&
            (story != "red_wedding" || value.ValueKind is not
                (JsonValueKind.True or JsonValueKind.False)))
            throw new ProtocolFault("invalid_fields");
        else if (value.ValueKind == JsonValueKind.True) allow = true;
        return stories.StartStory(actor, id, story, allow);
    }
    /// <summary>
    /// Readable without the gate. Ticks become milliseconds through Stopwatch.Frequency: for
    /// example, 25,000,000 wait ticks at a frequency of 10,000,000 give 2,500 ms.
    /// </summary>
    public object Timing() => new
    {
        requests = Interlocked.Read(ref requests),
        waitMs = Interlocked.Read(ref waitTicks) * 1000d / Stopwatch.Frequency,
        authorityChecks = Interlocked.Read(ref authorityChecks),
        authorityMs = Interlocked.Read(ref authorityTicks) * 1000d / Stopwatch.Frequency
    };
    /// <summary>
    /// Routes one request by its op. Ops are gated by phase (hello, then auth, then subscribe, then
    /// ready) before the gameplay ops further down are reached.
    /// </summary>
    private JsonElement Dispatch(WorldPeer peer, JsonElement request)
    {
        var op = Wire.Str(request, "op");
        if (op == "hello")
        {
            Wire.Fields(request, "version", "worldId", "buildHash", "contentHash");
            // Hello is accepted once per peer and only before authentication.
            if (peer.Session is not null || peer.Negotiated)
                throw new ProtocolFault("wrong_phase");
            var version = Wire.Int(request, "version");
            // A version is supported only when the store implements the matching interface. For
            // example, version 3 needs ISettlementWorldData.
            var supported = version switch
            {
                1 => true,
                2 => data is IInventoryWorldData,
                3 => data is ISettlementWorldData,
                4 => data is IRecruitWorldData,
                5 => data is IEncounterWorldData,
                _ => false
            };
            // World id, build hash and content hash must all match the configured options exactly,
            // or the peer is refused as incompatible.
            if (!supported ||
                Wire.Str(request, "worldId") != options.WorldId ||
                Wire.Str(request, "buildHash") != options.BuildHash ||
                Wire.Str(request, "contentHash") != options.ContentHash)
                throw new ProtocolFault("incompatible");
            peer.Negotiated = true;
            peer.Version = version;
            // Version 5 takes the default arm. It advertises dedicated-field only when a field
            // host exists, the peer has an identity callback and the store supports dedicated
            // fields.
            string[] capability = version switch
            {
                4 => ["snapshot-json", "ordered-delta", "fresh-snapshot-reconnect",
                    "private-item-stacks", "inventory-commands",
                    "settlement-presence", "recruitment"],
                3 => ["snapshot-json", "ordered-delta", "fresh-snapshot-reconnect",
                    "private-item-stacks", "inventory-commands",
                    "settlement-presence"],
                2 => ["snapshot-json", "ordered-delta", "fresh-snapshot-reconnect",
                    "private-item-stacks", "inventory-commands"],
                1 => ["snapshot-json", "ordered-delta", "fresh-snapshot-reconnect"],
                _ => fields is not null && peer.CurrentIdentity is not null &&
                    data is IDedicatedFieldWorldData
                    ? ["snapshot-json", "ordered-delta", "fresh-snapshot-reconnect",
                        "private-item-stacks", "inventory-commands",
                        "settlement-presence", "recruitment", "encounters",
                        "poll-ack", "move-delta", "position-batches",
                        "dedicated-field"]
                    : ["snapshot-json", "ordered-delta", "fresh-snapshot-reconnect",
                        "private-item-stacks", "inventory-commands",
                        "settlement-presence", "recruitment", "encounters",
                        "poll-ack", "move-delta", "position-batches"]
            };
            // The additions below apply to version 5 only, one per optional interface or field
            // feature present.
            if (version == 5)
                capability = [.. capability, "snapshot-ready"];
            if (version == 5 && fields?.FieldContentSha256 is not null &&
                peer.CurrentIdentity is not null)
                capability = [.. capability, "rot-field-content-v1"];
            if (version == 5 && fields?.SupportsSiege == true &&
                peer.CurrentIdentity is not null && data is ISiegeWorldData)
                capability = [.. capability, "dedicated-siege"];
            if (version == 5 && fields?.SupportsBandits == true &&
                peer.CurrentIdentity is not null && data is IBanditWorldData)
                capability = [.. capability, "bandit-encounters"];
            if (version == 5 && data is ITownMarketData)
                capability = [.. capability, "town-offers"];
            if (version == 5 && data is IPlayerMarketData)
                capability = [.. capability, "player-market"];
            if (version == 5 && data is IQuotedPurchaseData)
                capability = [.. capability, "quoted-purchase"];
            if (version == 5 && data is ITownSaleData)
                capability = [.. capability, "town-sales"];
            if (version == 5 && data is IHouseRecruitmentData)
                capability = [.. capability, "house-recruitment"];
            if (version == 5 && data is ISpecialRecruiters)
                capability = [.. capability, "special-recruiters"];
            if (version == 5 && data is IHeroNames)
                capability = [.. capability, "hero-names"];
            if (version == 5 && data is INativeNpcData)
                capability = [.. capability, "native-npc-parties", "poll-npcs"];
            if (version == 5 && data is IPlayerCulture)
                capability = [.. capability, "hero-culture"];
            if (version == 5 && data is IHeroProgress)
                capability = [.. capability, "hero-progress"];
            if (version == 5 && data is IStoryControl)
                capability = [.. capability, "story-control"];
            if (version == 5 && data is IHeroAllocation)
                capability = [.. capability, "hero-allocation"];
            if (version == 5 && data is IFleetWorldData)
                capability = [.. capability, "port-fleet", "naval-movement",
                    "shipyard-offers"];
            if (version == 5 && data is IWorldAdministration && peer.CurrentIdentity is not null)
                capability = [.. capability, "world-administration", "admin-gameplay"];
            // The reply echoes the negotiated version and the size limits the client must respect
            // for snapshots, replays and deltas.
            return Wire.Json(new
            {
                ok = true,
                type = op,
                version,
                selectedVersion = version,
                worldId = options.WorldId,
                buildHash = options.BuildHash,
                contentHash = options.ContentHash,
                maxSnapshotBytes = options.MaxSnapshotBytes,
                maxReplayBytes = options.MaxReplayBytes,
                maxDeltaBytes = options.MaxDeltaBytes,
                maxSnapshotEntities = options.MaxSnapshotEntities,
                capabilities = capability
            });
        }
        if (!peer.Negotiated) throw new ProtocolFault("hello_required");
        if (op == "auth")
        {
            Wire.Fields(request, "ticket");
            if (peer.Session is not null)
                throw new ProtocolFault("wrong_phase");
            if (verifyTicket is null) throw new ProtocolFault("proof_required");
            // The ticket is limited to 8192 characters. A null identity from the verifier faults
            // with auth_failed.
            var identity = verifyTicket(Wire.Str(request, "ticket", 8192))
                ?? throw new ProtocolFault("auth_failed");
            return Bind(peer, identity);
        }
        var session = peer.Session ?? throw new ProtocolFault("auth_required");
        // Administration ops need a session but no subscription, so they are routed before the
        // stream checks.
        if (op is "adminStatus" or "adminRoster" or "adminResolve" or "adminAction")
            return Administration(peer, session, op, request);
        if (op == "subscribe")
        {
            // Only version 5 may send the optional subscribe flags. Earlier versions must send an
            // empty request.
            if (peer.Version == 5)
                Wire.Fields(request, "positionBatches", "heroNames", "shipHulls",
                    "shipModels", "siegeMissions", "fieldContentSha256");
            else Wire.Fields(request);
            // A missing flag reads as false; a present non-boolean faults with invalid_fields.
            bool Flag(string name)
            {
                if (!request.TryGetProperty(name, out var value))
                    return false;
                if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new ProtocolFault("invalid_fields");
                return value.GetBoolean();
            }
            var positionBatches = Flag("positionBatches");
            var heroNames = Flag("heroNames");
            var siegeMissions = Flag("siegeMissions");
            if (siegeMissions && (fields?.SupportsSiege != true ||
                data is not ISiegeWorldData || peer.CurrentIdentity is null))
                throw new ProtocolFault("siege_unavailable");
            if (heroNames && data is not IHeroNames) throw new ProtocolFault("version_required");
            var shipHulls = Flag("shipHulls");
            if (shipHulls && data is not IFleetWorldData)
                throw new ProtocolFault("version_required");
            var shipModels = Flag("shipModels");
            // Ship models are only meaningful with ship hulls, so requesting models alone is
            // refused.
            if (shipModels && !shipHulls) throw new ProtocolFault("invalid_fields");
            // Every other stream is expired before the joins are counted, so the busy check below
            // sees each stream's state after Expire.
            foreach (var other in actors.Values) other.Stream?.Expire();
            if (peer.Attempts >= options.MaxSnapshotAttempts)
                throw new ProtocolFault("snapshot_attempt_limit");
            // Counts other peers whose streams are still joining, meaning not ready and not
            // overflowed. With MaxConcurrentJoins 2 and two such peers, this subscribe faults with
            // join_busy.
            if (actors.Values.Count(p => !ReferenceEquals(p, peer)
                && p.Stream is { Ready: false, Overflow: false })
                >= options.MaxConcurrentJoins)
                throw new ProtocolFault("join_busy");
            // The attempt is counted before the read, so failed reads also use up attempts.
            // Reaching ready resets the count to 0.
            peer.Attempts++;
            var view = data.Read(session.ActorId, session.SessionEpoch);
            // If a writer is already known and the fresh view disagrees on writer or head, every
            // existing stream is invalidated before the view's values are adopted. The first
            // subscribe just sets them.
            if (writer != 0 & (writer != view.WriterEpoch || head != view.AppliedSeq))
                InvalidateStreams();
            head = view.AppliedSeq; writer = view.WriterEpoch;
            // The index is rebuilt from the fresh view. actors.ContainsKey tells it which actors
            // are currently connected.
            index.Load(view, actors.ContainsKey);
            // A new stream always replaces the previous one, so any request carrying the old
            // stream's epoch faults.
            peer.Stream = new(options, session.ActorId, view, index, tick,
                peer.Version, positionBatches, heroNames, shipHulls, shipModels);
            peer.SiegeMissions = siegeMissions;
            // Field content counts as ready when no content hash is configured, or when the client
            // sent a string exactly equal to the configured hash.
            peer.FieldContentReady = fields?.FieldContentSha256 is null
                || (request.TryGetProperty("fieldContentSha256", out var contentHash) &&
                    contentHash.ValueKind == JsonValueKind.String &&
                    contentHash.GetString() == fields.FieldContentSha256);
            // Other live streams learn about the joining player's party right away; non-player
            // parties are not announced here.
            var joined = index.Owner(session.ActorId);
            if (joined.PlayerOwned)
            {
                JsonElement cache = default;
                foreach (var other in actors.Values)
                    if (!ReferenceEquals(other, peer))
                        LiveStream(other)?.PositionChanged(index, joined, head, tick, ref cache);
            }
            return peer.Stream.Snapshot;
        }
        
        var stream = peer.Stream ?? throw new ProtocolFault("subscribe_required");
        stream.Expire();
        if (stream.Overflow) throw new ProtocolFault("resync_required");
        // A poll that carries npcAfter also returns NPC parties. The ack is validated first, but
        // applied only after the unlocked NPC read succeeds, so a failed read leaves the stream's
        // acknowledged position unchanged.
        if (op == "poll" && request.TryGetProperty("npcAfter", out _))
        {
            if (peer.Version != 5 || data is not INativeNpcData npcData)
                throw new ProtocolFault("version_required");
            if (!stream.Ready) throw new ProtocolFault("not_ready");
            Wire.Fields(request, "streamEpoch", "through", "npcAfter");
            if (Wire.Str(request, "streamEpoch", 128) != stream.Epoch)
                throw new ProtocolFault("stale_stream");
            var through = Wire.Number(request, "through");
            stream.ValidateAck(through);
            var observedHead = stream.CaptureWatermark();
            var nativeNpcs = ReadNpcs(peer, session, stream, npcData,
                Wire.Number(request, "npcAfter"));
            stream.Ack(through);
            return stream.Delta(observedHead, nativeNpcs);
        }
        if (op is "snapshotApplied" or "poll" or "ack" or "ready")
        {
            if (Wire.Str(request, "streamEpoch", 128) != stream.Epoch)
                throw new ProtocolFault("stale_stream");
            // A watermark is captured only on version 5 polls of a ready stream that acknowledge
            // through, when the option is on and the store supports concurrent authority reads.
            var capture = op == "poll" && stream.Ready && peer.Version == 5 &&
                options.CapturePollWatermark &&
                data is IConcurrentAuthorityReads &&
                request.TryGetProperty("through", out _);
            var observedHead = capture ? stream.CaptureWatermark() : (long?)null;
            // This may release the gate. It returns true only when the captured watermark is still
            // valid for this poll.
            var watermarkCaptured = CheckStreamAuthority(peer, session, stream, capture);
            if (stream.Overflow) throw new ProtocolFault("resync_required");
            if (op == "snapshotApplied")
            {
                // The flag is null when absent or before version 5, true only for a JSON true, and
                // false for any other present value.
                bool? readyIfCurrent = peer.Version == 5 &&
                    request.TryGetProperty("readyIfCurrent", out var ready)
                    ? ready.ValueKind == JsonValueKind.True
                    : null;
                if (readyIfCurrent == true)
                    Wire.Fields(request, "snapshotId", "streamEpoch", "hash",
                        "readyIfCurrent");
                else Wire.Fields(request, "snapshotId", "streamEpoch", "hash");
                // The client must name the exact snapshot and hash it applied, or the stream is
                // left unapplied.
                if (Wire.Str(request, "snapshotId", 128) != stream.SnapshotId ||
                    Wire.Str(request, "hash", 128) != stream.Hash)
                    throw new ProtocolFault("snapshot_mismatch");
                stream.Applied = true;
                // When the client asked and the stream has already caught up, one round trip
                // confirms the snapshot and marks the stream ready. Otherwise the next delta is
                // returned.
                if (readyIfCurrent == true && stream.CaughtUp)
                {
                    stream.Ready = true;
                    peer.Attempts = 0;
                    return Wire.Json(new
                    {
                        ok = true,
                        type = "ready",
                        streamEpoch = stream.Epoch,
                        through = stream.Through
                    });
                }
                return stream.Delta();
            }
            if (op == "poll")
            {
                if (!stream.Applied)
                    throw new ProtocolFault("snapshot_not_applied");
                // Version 5 polls may acknowledge in the same message; without through, the poll
                // only fetches.
                if (peer.Version == 5 && request.TryGetProperty("through", out _))
                {
                    Wire.Fields(request, "streamEpoch", "through");
                    stream.Ack(Wire.Number(request, "through"));
                }
                else Wire.Fields(request, "streamEpoch");
                return stream.Delta(watermarkCaptured ? observedHead : null);
            }
            Wire.Fields(request, "streamEpoch", "through");
            if (!stream.Applied)
                throw new ProtocolFault("snapshot_not_applied");
            stream.Ack(Wire.Number(request, "through"));
            // Ready is granted only when caught up. Otherwise a delta is returned, so the client
            // acknowledges again and retries.
            if (op == "ready")
            {
                if (!stream.CaughtUp) return stream.Delta();
                stream.Ready = true;
                peer.Attempts = 0;
            }
            return Wire.Json(new
            {
                ok = true,
                type = op,
                streamEpoch = stream.Epoch,
                through = stream.Through
            });
        }
        // Every op below needs a ready stream.
        if (!stream.Ready) throw new ProtocolFault("not_ready");
        if (op is "marketLots" or "listMarketLot" or "buyMarketLot"
            or "cancelMarketLot")
            return PlayerMarket(peer, session, stream, op, request);
        if (op == "npcParties")
            return NpcParties(peer, session, stream, request);
        if (op is "heroCulture" or "chooseHeroCulture")
            return Culture(peer, session, stream, op, request);
        if (op is "heroProgress" or "adminGrantSkillXp" or "allocateHeroPoints")
            return Progress(peer, session, stream, op, request);
        if (op == "adminGameplay")
            return AdminGameplay(peer, session, request);
        if (op is "storyStatus" or "startStory")
            return Story(peer, session, op, request);
        if (op == "chooseHeroName")
        {
            // Available only when the stream subscribed with heroNames and the store supports
            // names.
            if (!stream.HeroNames || data is not IHeroNames names)
                throw new ProtocolFault("version_required");
            Wire.Fields(request, "commandId", "name");
            if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
                "D", out var commandId) || commandId == Guid.Empty)
                throw new ProtocolFault("invalid_command_id");
            var name = Wire.Str(request, "name", 32);
            var result = names.ChooseHeroName(session, commandId, name);
            if (PublishReceipt(result.seq, result.replay))
            {
                // The new name is written into the index entry and broadcast, so nearby streams
                // show it.
                var named = index.Owner(session.ActorId) with { HeroName = name };
                index.Put(named);
                JsonElement cache = default;
                foreach (var nearby in actors.Values)
                    LiveStream(nearby)?.PositionChanged(index, named, head, tick, ref cache);
            }
            return Wire.Json(new { ok = true, type = op, commandId,
                appliedSeq = result.seq, replay = result.replay });
        }

        if (op == "townOffers")
        {
            Wire.Fields(request);
            if (peer.Version != 5 || data is not ITownMarketData markets)
                throw new ProtocolFault("version_required");
            var market = markets.ReadTownOffers(session.ActorId, session.SessionEpoch);
            VerifyFence(new(market.WriterEpoch, market.AppliedSeq));
            if (stream.Overflow) throw new ProtocolFault("resync_required");
            // Three reply shapes exist: one with sale data when the store supports town sales and
            // returned sales, one with house recruitment, and a plain one.
            if (data is ITownSaleData && market.Sales is { } sale)
                return Wire.Json(new
                {
                    ok = true,
                    type = op,
                    townId = market.TownId,
                    items = market.Items,
                    recruitOffers = market.RecruitOffers,
                    houseRecruitment = market.HouseRecruitment,
                    appliedSeq = market.AppliedSeq,
                    townGold = sale.GetProperty("townGold"),
                    saleOffers = sale.GetProperty("saleOffers")
                });
            return data is IHouseRecruitmentData
                ? Wire.Json(new
                {
                    ok = true,
                    type = op,
                    townId = market.TownId,
                    items = market.Items,
                    recruitOffers = market.RecruitOffers,
                    houseRecruitment = market.HouseRecruitment,
                    appliedSeq = market.AppliedSeq
                })
                : Wire.Json(new
                {
                    ok = true,
                    type = op,
                    townId = market.TownId,
                    items = market.Items,
                    recruitOffers = market.RecruitOffers,
                    appliedSeq = market.AppliedSeq
                });
        }
        if (op is "specialRecruitOffers" or "meetSpecialRecruiter"
            or "recruitSpecialTroop")
            return SpecialRecruiter(peer, session, stream, op, request);
        if (op == "recruitHouseTroop")
        {
            // House recruitment needs protocol 5. The store checks the price the client accepted.
            if (peer.Version != 5 || data is not IHouseRecruitmentData houseRecruitment)
                throw new ProtocolFault("version_required");
            Wire.Fields(request, "commandId", "townId", "npcId", "troopId",
                "quantity", "acceptedUnitPrice");
            if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
                "D", out var houseCommandId) || houseCommandId == Guid.Empty)
                throw new ProtocolFault("invalid_command_id");
            var troopId = Wire.Str(request, "troopId", 128);
            var recruitment = houseRecruitment.RecruitHouseTroop(
                session.ActorId, session.SessionEpoch, houseCommandId,
                Wire.Str(request, "townId", 128), Wire.Str(request, "npcId", 128),
                troopId, Wire.Int(request, "quantity"),
                Wire.Int(request, "acceptedUnitPrice"));
            if (PublishReceipt(recruitment.AppliedSeq, recruitment.Replay))
                LiveStream(peer)?.HouseRecruited(head, tick, troopId, recruitment);
            return Wire.Json(new
            {
                ok = true,
                type = op, commandId = houseCommandId,
                appliedSeq = recruitment.AppliedSeq,
                balance = recruitment.Balance,
                quantity = recruitment.Quantity,
                replay = recruitment.Replay
            });
        }

        if (op is "fleetStatus" or "buyShip" or "loadShip" or "unloadShip"
            or "departPort" or "dockShip")
            return Fleet(peer, session, stream, op, request);
        // Issues a ticket for a dedicated battle field. It needs protocol 5, a field host, an
        // identity callback, a verified id and store support.
        if (op == "fieldAdmission")
        {
            Wire.Fields(request, "encounterId");
            if (peer.Version != 5 || fields is null || peer.CurrentIdentity is null ||
                peer.VerifiedSteamId == 0 || data is not IDedicatedFieldWorldData dedicated)
            {
                throw new ProtocolFault("field_unavailable");
            }
            if (!Guid.TryParseExact(Wire.Str(request, "encounterId", 128),
                "D", out var encounterId))
                throw new ProtocolFault("invalid_encounter");
            // Reads the world fresh, so the encounter check below uses fenced, current data.
            var world = data.Read(session.ActorId, session.SessionEpoch);
            VerifyFence(new(world.WriterEpoch, world.AppliedSeq));
            if (stream.Overflow) throw new ProtocolFault("resync_required");
            var encounter = world.OwnEncounter;
            // The peer's own encounter must be active and must be the one requested.
            if (encounter is null || encounter.Phase != "active" ||
                encounter.EncounterId != encounterId)
                throw new ProtocolFault("not_in_encounter");
            if (!dedicated.IsDedicatedField(encounterId))
                throw new ProtocolFault("field_unavailable");
            if (!peer.FieldContentReady)
                throw new ProtocolFault("field_content_mismatch");
            string? assaultTown = null;
            if (dedicated is ISiegeWorldData siegeData)
                assaultTown = siegeData.SiegeTown(encounterId);
            // Siege fields also need host siege support and siege missions enabled on this peer's
            // subscription.
            if (assaultTown is not null &&
                (!fields.SupportsSiege || !peer.SiegeMissions))
                throw new ProtocolFault("siege_unavailable");
            // Returns a participant only for a connected, open, authenticated peer with a verified
            // id, ready field content and live identity. Siege fields additionally require siege
            // missions and a ready, non-overflowed stream. Otherwise it returns null.
            FieldParticipant? Participant(Guid actor, Guid party)
            {
                if (!actors.TryGetValue(actor.ToString("D"), out var other) ||
                    other.Closed || other.Session is null ||
                    other.VerifiedSteamId == 0 || !other.FieldContentReady ||
                    other.CurrentIdentity?.Invoke() != true ||
                    (assaultTown is not null &&
                     (!other.SiegeMissions || other.Stream is not { Ready: true, Overflow: false })))
                    return null;
                return new(actor, party, other.Session.SessionEpoch,
                    other.VerifiedSteamId);
            }
            var attacker = Participant(encounter.AttackerActorId,
                encounter.AttackerPartyId);
            var defender = Participant(encounter.DefenderActorId,
                encounter.DefenderPartyId);
            var requester = Guid.Parse(session.ActorId);
            // Bandit encounters involve a single player: the attacker must be the requester. Only
            // the "held" stage starts or fetches a field; any other stage reports closed.
            if (dedicated is IBanditWorldData banditData &&
                banditData.BanditStage(encounterId) is { } nativeStage)
            {
                if (!fields.SupportsBandits || attacker is null ||
                    attacker.ActorId != requester)
                    throw new ProtocolFault("field_unavailable");
                var bandit = nativeStage == "held"
                    ? fields.GetOrStartBandit(encounter, attacker) : null;
                if (bandit is null)
                    return Wire.Json(new { ok = true, type = op, closed = true });
                if (!bandit.BanditMission || bandit.SiegeTownId is not null ||
                    bandit.ActorId != requester ||
                    bandit.EncounterId != encounterId ||
                    bandit.PartyId != attacker.PartyId)
                    throw new ProtocolFault("field_unavailable");
                // The identity is checked again right before the field is returned, in addition to
                // the earlier checks.
                if (peer.CurrentIdentity?.Invoke() != true)
                    throw new ProtocolFault("steam_proof_lost");
                return Wire.Json(new { ok = true, type = op, closed = false, field = bandit });
            }
            // Player-versus-player fields need both participants to be eligible. Otherwise the
            // request reports closed rather than failing.
            if (attacker is null || defender is null)
                return Wire.Json(new { ok = true, type = op, closed = true });
            var partner = requester == attacker.ActorId ? defender : attacker;
            // The partner's authority is fenced as well, so a partner whose session epoch is
            // outdated faults instead of getting a field.
            CheckAuthority(new(partner.ActorId.ToString("D"), partner.SessionEpoch,
                null));
            if (stream.Overflow) throw new ProtocolFault("resync_required");
            var field = fields.GetOrStart(encounter, attacker, defender, requester);
            if (field is null) return Wire.Json(new { ok = true, type = op, closed = true });
            var wanted = requester == attacker.ActorId ? attacker : defender;
            // The host's field must belong to this requester, encounter, party and siege town. Any
            // mismatch faults with field_unavailable.
            if (field.ActorId != requester || field.EncounterId != encounterId ||
                field.PartyId != wanted.PartyId ||
                field.SiegeTownId != assaultTown)
                throw new ProtocolFault("field_unavailable");
            if (peer.CurrentIdentity?.Invoke() != true)
                throw new ProtocolFault("steam_proof_lost");
            return Wire.Json(new { ok = true, type = op, closed = false, field });
        }

        if (op == "startBanditEncounter")
        {
            Wire.Fields(request, "commandId", "nativeKey");
            if (peer.Version != 5 || fields?.SupportsBandits != true ||
                data is not IBanditWorldData npcEncounters ||
                peer.VerifiedSteamId == 0 || peer.CurrentIdentity?.Invoke() != true)
                throw new ProtocolFault("bandit_unavailable");
            if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
                "D", out var commandId) || commandId == Guid.Empty)
                throw new ProtocolFault("invalid_command_id");
            var nativeKey = Wire.Str(request, "nativeKey", 128);
            // The store is told whether the bandit is visible in this stream's NPC set and whether
            // field content is ready.
            var result = npcEncounters.StartBandit(session.ActorId,
                session.SessionEpoch, commandId, nativeKey,
                peer.FieldContentReady && stream.Npcs.VisibleBandit(nativeKey));
            if (PublishReceipt(result.AppliedSeq, result.Replay))
                LiveStream(peer)?.EncounterChanged(head, tick, result.Encounter);
            return Wire.Json(new
            {
                ok = true,
                type = op,
                commandId,
                encounterId = result.EncounterId,
                appliedSeq = result.AppliedSeq,
                replay = result.Replay
            });
        }

        if (op == "siegeTargets")
        {
            Wire.Fields(request, "townId");
            if (!peer.SiegeMissions || fields?.SupportsSiege != true ||
                peer.VerifiedSteamId == 0 || peer.CurrentIdentity?.Invoke() != true ||
                data is not ISiegeWorldData siegeData)
                throw new ProtocolFault("siege_unavailable");
            var townId = Wire.Str(request, "townId", 128);
            // Offers as targets only the visible player parties whose holders are siege-enabled
            // version 5 peers with ready streams, verified ids, ready content and live identity.
            var targets = siegeData.SiegeTargets(session.ActorId, session.SessionEpoch,
                townId, stream.VisibleParties.Where(p =>
                    p.PlayerOwned && actors.GetValueOrDefault(p.ActorId) is
                    { Version: 5, SiegeMissions: true, Stream: { Ready: true, Overflow: false } } holder
                    && holder.VerifiedSteamId != 0 && holder.FieldContentReady
                    && holder.CurrentIdentity?.Invoke() == true
                ).Select(p => Guid.Parse(p.PartyId)).ToArray());
            return Wire.Json(new { ok = true, type = op, townId, targets });
        }

        if (op is "startEncounter" or "startSiege" or "returnFromEncounter")
        {
            if (peer.Version != 5 ||
                data is not IEncounterWorldData encounters)
                throw new ProtocolFault("version_required");
            var starting = op != "returnFromEncounter";
            var targetField = starting ? "targetPartyId" : "encounterId";
            if (op == "startSiege")
                Wire.Fields(request, "commandId", targetField, "townId");
            else Wire.Fields(request, "commandId", targetField);
            if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
                "D", out var commandId) || commandId == Guid.Empty)
                throw new ProtocolFault("invalid_command_id");
            if (!Guid.TryParseExact(Wire.Str(request, targetField, 128),
                "D", out var target) || target == Guid.Empty)
                throw new ProtocolFault("invalid_encounter_target");
            // Only starts have a target party to look up. A return uses the encounter id instead.
            var visibleTarget = starting ? stream.VisibleParty(target) : null;
            // An NPC target always counts as ready. A player target must be held by an open
            // version 5 peer with a ready stream and, if it has an identity callback, live proof.
            var targetReady = visibleTarget is { PlayerOwned: false } ||
                visibleTarget is { PlayerOwned: true } &&
                actors.TryGetValue(visibleTarget.ActorId, out var holder) &&
                holder.Version == 5 && !holder.Closed &&
                holder.Stream is { Ready: true, Overflow: false } &&
                (holder.CurrentIdentity is null || HasLiveProof(holder));
            // A return goes to ReturnFromEncounter. A startSiege meeting every siege condition
            // goes to StartSiege. Any other start goes to StartEncounter when there is no field
            // host, or else to StartDedicatedField with readiness that includes both sides' field
            // content. When none of these applies, the request faults.
            var result = !starting
                ? encounters.ReturnFromEncounter(session.ActorId,
                    session.SessionEpoch, commandId, target)
                : op == "startSiege"
                && data is ISiegeWorldData siegeData
                && peer.SiegeMissions && fields?.SupportsSiege == true &&
                peer.VerifiedSteamId != 0 && peer.CurrentIdentity?.Invoke() == true
                    ? siegeData.StartSiege(session.ActorId, session.SessionEpoch,
                        commandId, target, Wire.Str(request, "townId", 128),
                        peer.FieldContentReady && visibleTarget is not null &&
                            stream.Npcs.VisibleBandit(visibleTarget.ActorId))
                    : fields is null
                    ? encounters.StartEncounter(session.ActorId, session.SessionEpoch,
                        commandId, target, targetReady)
                    : data is IDedicatedFieldWorldData dedicated &&
                        peer.CurrentIdentity is not null && peer.VerifiedSteamId != 0
                        ? dedicated.StartDedicatedField(session.ActorId,
                            session.SessionEpoch, commandId, target,
                            targetReady && peer.FieldContentReady && (
                                fields.FieldContentSha256 is null || visibleTarget is null ||
                                actors.GetValueOrDefault(visibleTarget.ActorId) is { FieldContentReady: true }))
                        : throw new ProtocolFault("field_unavailable");
            if (PublishReceipt(result.AppliedSeq, result.Replay))
            {
                LiveStream(peer)?.EncounterChanged(head, tick,
                    starting ? result.Encounter : null);
                // A return that leaves a bandit stage closed invalidates the peer's stream, so NPC
                // state is refreshed.
                if (!starting &&
                    data is IBanditWorldData banditData &&
                    banditData.BanditStage(target) == "closed")
                    peer.Stream?.Invalidate();
                // On a fresh start, the defender is told about the encounter if it is connected.
                if (starting &&
                    result.Encounter is { } publishedEncounter &&
                    actors.TryGetValue(publishedEncounter.DefenderActorId.ToString("D"), out var defender))
                    LiveStream(defender)?.EncounterChanged(head, tick,
                        publishedEncounter);
            }
            return Wire.Json(new
            {
                ok = true,
                type = op,
                commandId,
                encounterId = result.EncounterId,
                appliedSeq = result.AppliedSeq,
                replay = result.Replay
            });
        }

        if (op is "enterSettlement" or "leaveSettlement")
        {
            if (peer.Version < 3 || data is not ISettlementWorldData settlements)
                throw new ProtocolFault("version_required");
            var enter = op == "enterSettlement";
            if (enter) Wire.Fields(request, "commandId", "townId");
            else Wire.Fields(request, "commandId");
            if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
                "D", out var commandId) || commandId == Guid.Empty)
                throw new ProtocolFault("invalid_command_id");
            var result = enter
                ? settlements.EnterSettlement(session.ActorId, session.SessionEpoch,
                    commandId, Wire.Str(request, "townId", 128))
                : settlements.LeaveSettlement(session.ActorId, session.SessionEpoch,
                    commandId);
            if (PublishReceipt(result.AppliedSeq, result.Replay))
            {
                // Recruit offers exist from version 4 onwards, so version 3 settlement changes
                // carry null offers.
                var offers = peer.Version >= 4
                    ? data.ReadRecruitOffers(session.ActorId, session.SessionEpoch)
                    : null;
                LiveStream(peer)?.SettlementChanged(head, tick,
                    result.CurrentSettlementId, offers);
            }
            return Wire.Json(new
            {
                ok = true,
                type = op,
                commandId,
                appliedSeq = result.AppliedSeq,
                currentSettlementId = result.CurrentSettlementId,
                replay = result.Replay
            });
        }
        if (op == "recruitTroop")
        {
            if (peer.Version < 4 || data is not IRecruitWorldData recruitments)
                throw new ProtocolFault("version_required");
            Wire.Fields(request, "commandId", "townId", "troopId", "quantity");
            if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
                "D", out var commandId) || commandId == Guid.Empty)
                throw new ProtocolFault("invalid_command_id");
            var townId = Wire.Str(request, "townId", 128);
            var troopId = Wire.Str(request, "troopId", 128);
            var quantity = Wire.Int(request, "quantity");
            if (quantity <= 0) throw new ProtocolFault("invalid_quantity");
            var receipt = recruitments.RecruitTroop(session.ActorId, session.SessionEpoch,
                commandId, townId, troopId, quantity);
            // Recruitment changes town stock, so every live stream receives it. The issuer's own
            // stream is flagged.
            if (PublishReceipt(receipt.AppliedSeq, receipt.Replay))
                foreach (var other in actors.Values)
                    LiveStream(other)?.RecruitChanged(head, tick, townId, troopId,
                        receipt, ReferenceEquals(other, peer));
            return Wire.Json(new
            {
                ok = true,
                type = op,
                commandId,
                appliedSeq = receipt.AppliedSeq,
                balance = receipt.Balance,
                quantity = receipt.Quantity,
                available = receipt.Available,
                replay = receipt.Replay
            });
        }
        if (op == "sellItem")
        {
            if (peer.Version != 5 || data is not ITownSaleData sales)
                throw new ProtocolFault("version_required");
            Wire.Fields(request, "commandId", "townId", "itemId", "modifierId",
                "quantity", "acceptedUnitPrice");
            if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
                "D", out var commandId) || commandId == Guid.Empty)
                throw new ProtocolFault("invalid_command_id");
            var itemId = Wire.Str(request, "itemId", 128);
            var townId = Wire.Str(request, "townId", 128);
            var modifier = Wire.Modifier(request);
            var quantity = Wire.Int(request, "quantity");
            var price = Wire.Int(request, "acceptedUnitPrice");
            if (quantity <= 0) throw new ProtocolFault("invalid_quantity");
            if (price <= 0) throw new ProtocolFault("invalid_price");
            var receipt = sales.SellItemQuoted(session.ActorId, session.SessionEpoch,
                commandId, townId, itemId, modifier, quantity, price);
            if (PublishReceipt(receipt.AppliedSeq, receipt.Replay))
                LiveStream(peer)?.ItemChanged(head, tick, itemId, modifier,
                    receipt.SenderQuantity, receipt.SenderGold);
            return Wire.Json(new
            {
                ok = true,
                type = op,
                commandId,
                appliedSeq = receipt.AppliedSeq,
                balance = receipt.SenderGold,
                quantity = receipt.SenderQuantity,
                replay = receipt.Replay
            });
        }
        if (op is "buyItem" or "transferItem")
        {
            if (peer.Version < 2 ||
                data is not IInventoryWorldData transfers)
                throw new ProtocolFault("version_required");
            var buying = op == "buyItem";
            var targetField = buying ? "townId" : "toActorId";
            // The quoted path is used only for a version 5 buy to a quoting store that includes
            // acceptedUnitPrice. Its field list then requires that price.
            var quoted = buying && peer.Version == 5 && data is IQuotedPurchaseData &&
                request.TryGetProperty("acceptedUnitPrice", out _);
            if (quoted)
                Wire.Fields(request, "commandId", targetField, "itemId",
                    "modifierId", "quantity", "acceptedUnitPrice");
            else Wire.Fields(request, "commandId", targetField, "itemId", "modifierId",
                "quantity");
            if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
                "D", out var commandId) || commandId == Guid.Empty)
                throw new ProtocolFault("invalid_command_id");
            var target = Wire.Str(request, targetField, 128);
            // A parseable recipient id is normalised to the lowercase "D" form, so both the
            // self-transfer check and the actors lookup match.
            if (!buying && Guid.TryParse(target, out var targetGuid))
                target = targetGuid.ToString("D");
            var itemId = Wire.Str(request, "itemId", 128);
            var modifier = Wire.Modifier(request);
            var quantity = Wire.Int(request, "quantity");
            // Transferring to oneself is rejected with the same code as a non-positive quantity.
            if (quantity <= 0 || (!buying && target == session.ActorId))
                throw new ProtocolFault("invalid_quantity");
            var price = quoted ? Wire.Int(request, "acceptedUnitPrice") : 0;
            if (quoted && price <= 0) throw new ProtocolFault("invalid_price");
            var receipt = quoted ? ((IQuotedPurchaseData)data).BuyItemQuoted(
                    session.ActorId, session.SessionEpoch, commandId, target, itemId,
                    modifier, quantity, price) :
                buying ? transfers.BuyItem(session.ActorId, session.SessionEpoch,
                    commandId, target, itemId, modifier, quantity) :
                transfers.TransferItem(session.ActorId, session.SessionEpoch,
                    commandId, target, itemId, modifier, quantity);
            if (PublishReceipt(receipt.AppliedSeq, receipt.Replay))
            {
                LiveStream(peer)?.ItemChanged(head, tick, itemId, modifier,
                    receipt.SenderQuantity, receipt.SenderGold);
                // A connected recipient receives the transferred quantity with a null gold value.
                if (!buying && actors.TryGetValue(target, out var recipient))
                    LiveStream(recipient)?.ItemChanged(head, tick, itemId, modifier,
                        quantity, null);
            }
            return Wire.Json(new
            {
                ok = true,
                type = op,
                commandId,
                appliedSeq = receipt.AppliedSeq,
                balance = receipt.SenderGold,
                quantity = receipt.SenderQuantity,
                replay = receipt.Replay
            });
        }
        // Combines an acknowledgement, a move and a delta in one round trip. It builds a move
        // request and dispatches it recursively, so all the move rules apply.
        if (op == "moveDelta")
        {
            if (peer.Version != 5)
                throw new ProtocolFault("version_required");
            Wire.Fields(request, "x", "y", "commandSeq", "streamEpoch", "through");
            if (Wire.Str(request, "streamEpoch", 128) != stream.Epoch)
                throw new ProtocolFault("stale_stream");
            stream.Ack(Wire.Number(request, "through"));
            var move = Wire.Json(new
            {
                op = "move",
                x = Wire.Int(request, "x"),
                y = Wire.Int(request, "y"),
                commandSeq = Wire.Number(request, "commandSeq")
            });
            var movement = Dispatch(peer, move);
            if (stream.Overflow) throw new ProtocolFault("resync_required");
            return Wire.Json(new { ok = true, type = op, receipt = movement,
                delta = stream.Delta() });
        }
        if (op == "move")
        {
            Wire.Fields(request, "x", "y", "commandSeq");
            var x = Wire.Int(request, "x");
            var y = Wire.Int(request, "y");
            var seq = Wire.Number(request, "commandSeq");
            // Retrying the last sequence with the same coordinates returns the cached reply after
            // an authority check. Different coordinates fault with command_conflict. Because
            // MoveSeq must be above 0, the first move must use sequence 1.
            if (seq == peer.MoveSeq && peer.MoveSeq > 0)
            {
                if (x != peer.LastX || y != peer.LastY)
                    throw new ProtocolFault("command_conflict");
                CheckAuthority(session);
                if (stream.Overflow) throw new ProtocolFault("resync_required");
                return peer.LastMove;
            }
            // Only MoveSeq + 1 is new. For example, with MoveSeq 7, sequence 8 moves, 7 retries,
            // and 6 or 9 faults.
            if (seq < 1 || seq - 1 != peer.MoveSeq) throw new ProtocolFault("move_sequence");
            var current = index.Owner(session.ActorId);
            // The one-cell limit applies only without a ticket verifier. The differences are
            // computed in long so extreme coordinates cannot overflow.
            if (verifyTicket is null && (Math.Abs((long)x - current.X) > 1 ||
                Math.Abs((long)y - current.Y) > 1))
                throw new ProtocolFault("move_too_far");
            var next = current with { X = x, Y = y };
            // The store returns the event sequence. Advance invalidates streams if it is not head
            // + 1.
            var eventSeq = data.Move(session.ActorId, session.SessionEpoch, x, y);
            Advance(eventSeq);
            index.Put(next);
            JsonElement cache = default;
            foreach (var other in actors.Values)
            {
                LiveStream(other)?.PositionChanged(index, next, eventSeq, tick, ref cache);
            }
            peer.MoveSeq = seq;
            peer.LastX = x; peer.LastY = y;
            peer.LastMove = Wire.Json(new
            {
                ok = true,
                type = op,
                commandSeq = seq,
                actorId = session.ActorId,
                x,
                y,
                appliedSeq = eventSeq,
                tick
            });
            return peer.LastMove;
        }
        // Any op not handled above, other than transfer, faults with unknown_operation.
        if (op != "transfer") throw new ProtocolFault("unknown_operation");
        Wire.Fields(request, "commandId", "toActorId", "amount");
        if (!Guid.TryParseExact(Wire.Str(request, "commandId", 128),
            "D", out var id) || id == Guid.Empty)
            throw new ProtocolFault("invalid_command_id");
        var receiver = Wire.Str(request, "toActorId", 128);
        // Normalised as in item transfers, so the self-check and the recipient lookup use the
        // canonical id.
        if (Guid.TryParse(receiver, out var receiverId)) receiver = receiverId.ToString("D");
        var amount = Wire.Int(request, "amount");
        if (amount <= 0 || receiver == session.ActorId)
            throw new ProtocolFault("invalid_transfer");
        var transfer = data.Transfer(session.ActorId, session.SessionEpoch,
            id, receiver, amount);
        if (PublishReceipt(transfer.AppliedSeq, transfer.Replay))
        {
            LiveStream(peer)?.GoldChanged(head, tick,
                transfer.SenderGold, false);
            if (actors.TryGetValue(receiver, out var recipient))
                LiveStream(recipient)?.GoldChanged(head, tick, amount, true);
        }
        return Wire.Json(new
        {
            ok = true,
            type = op,
            commandId = id,
            appliedSeq = transfer.AppliedSeq,
            balance = transfer.SenderGold,
            replay = transfer.Replay
        });
    }
    /// <summary>
    /// Returns true when deltas should be pushed. A fresh receipt seals pending positions on every
    /// live stream, then advances head. A replay that is at or below head changes nothing. One
    /// beyond head means changes were missed, so streams are invalidated and head jumps. For
    /// example, with head 50, a replay at 48 is ignored, while a replay at 53 invalidates streams
    /// and sets head to 53.
    /// </summary>
    private bool PublishReceipt(long seq, bool replay)
    {
        if (!replay)
        {
            foreach (var other in actors.Values) LiveStream(other)?.SealPositions();
            Advance(seq);
            return true;
        }
        if (seq > head)
        {
            InvalidateStreams();
            head = seq;
        }
        return false;
    }
    /// <summary>
    /// Opens the store session for an identity and makes this peer the actor's bound connection,
    /// displacing any earlier one.
    /// </summary>
    private JsonElement Bind(WorldPeer peer, string identity)
    {
        if (!peer.Negotiated) throw new ProtocolFault("hello_required");
        if (peer.Session is not null)
            throw new ProtocolFault("wrong_phase");
        if (string.IsNullOrWhiteSpace(identity))
            throw new ProtocolFault("auth_failed");
        var session = data.OpenSession(identity);
        // Fast path for a brand-new actor whose creation is exactly the next sequence. Its party
        // is published as an ordinary delta instead of forcing every stream to resync.
        if (session.CreatedAtSeq is { } created && writer != 0 &&
            created == head + 1 && !index.HasParty(session.ActorId))
        {
            var createdWorld = data.Read(session.ActorId, session.SessionEpoch);
            if (createdWorld.WriterEpoch != writer)
                throw new ProtocolFault("stale_writer");
            // If other changes landed after creation, the read no longer matches, so all streams
            // are invalidated instead.
            if (createdWorld.AppliedSeq == created)
            {
                var createdParty = createdWorld.Parties.SingleOrDefault(p =>
                    p.ActorId == session.ActorId) ??
                    throw new ProtocolFault("missing_own_party");
                Advance(created);
                index.Put(createdParty);
                JsonElement cache = default;
                foreach (var nearby in actors.Values)
                    LiveStream(nearby)?.PositionChanged(index, createdParty, created,
                        tick, ref cache);
            }
            else InvalidateStreams();
        }
        else CheckAuthority(session);
        // The displaced peer loses its stream but is not closed. Its next request fails the
        // stale_session check in Handle.
        if (actors.TryGetValue(session.ActorId, out var displaced))
            displaced.Stream = null;
        peer.Session = session;
        actors[session.ActorId] = peer;
        if (peer.Version == 5 && options.ReleaseDifficulty is { } difficulty)
            return Wire.Json(new { ok = true, type = "auth", actorId = session.ActorId,
                sessionEpoch = session.SessionEpoch, difficulty });
        return Wire.Json(new { ok = true, type = "auth", actorId = session.ActorId,
            sessionEpoch = session.SessionEpoch });
    }
    /// <summary>
    /// Any gap in the sequence invalidates every stream. For example, with head 10, sequence 11
    /// continues normally while 13 invalidates and then sets head to 13.
    /// </summary>
    private void Advance(long seq)
    {
        if (seq != head + 1) InvalidateStreams();
        head = seq;
        tick++;
    }
    /// <summary>Checks the session's authority for a stream request. A store with
    /// concurrent authority reads is read outside the gate; returns true when the
    /// captured watermark is still covered by the observed head.</summary>
    private bool CheckStreamAuthority(WorldPeer peer, ActorSession session,
        Subscription stream, bool capture)
    {
        if (data is not IConcurrentAuthorityReads)
        {
            CheckAuthority(session);
            return false;
        }
        // head is captured before the gate is released, to detect commits made by other requests
        // while the authority read runs.
        var beforeHead = head;
        AuthorityFence observed;
        Monitor.Exit(gate);
        try { observed = ReadAuthority(session); }
        finally { Monitor.Enter(gate); }
        // Same re-checks as in ReadNpcs: the peer must still be open and bound, its proof live,
        // and its stream unchanged and not overflowed.
        if (peer.Closed || !ReferenceEquals(actors.GetValueOrDefault(
            session.ActorId), peer))
            throw new ProtocolFault("stale_session");
        if (peer.CurrentIdentity is not null && !peer.CurrentIdentity())
            throw new ProtocolFault("steam_proof_lost");
        if (!ReferenceEquals(peer.Stream, stream))
            throw new ProtocolFault("stale_stream");
        stream.Expire();
        if (stream.Overflow) throw new ProtocolFault("resync_required");
        // If nothing was committed while unlocked, or the read already reflects the current head,
        // it is verified normally.
        if (head == beforeHead || observed.AppliedSeq == head)
        {
            VerifyFence(observed);
            return false;
        }
        // A read from the same writer that falls between the old head and the current head
        // predates those commits. It is accepted so the poll can use its captured watermark. For
        // example, with beforeHead 100, head 103 and observed 101, this returns true.
        if (capture && observed.WriterEpoch == writer &&
            observed.AppliedSeq >= beforeHead && observed.AppliedSeq < head)
            return true;
        // Any other combination is re-checked under the gate, without a watermark.
        CheckAuthority(session);
        return false;
    }
    /// <summary>
    /// Timing is recorded in finally, so failed authority reads are also counted.
    /// </summary>
    private AuthorityFence ReadAuthority(ActorSession session)
    {
        long entered = Stopwatch.GetTimestamp();
        try { return data.CheckAuthority(session.ActorId, session.SessionEpoch); }
        finally
        {
            Interlocked.Add(ref authorityTicks, Stopwatch.GetTimestamp() - entered);
            Interlocked.Increment(ref authorityChecks);
        }
    }
    private void CheckAuthority(ActorSession session) => VerifyFence(ReadAuthority(session));
    /// <summary>
    /// No fence is enforced until a writer is known. A different writer faults with stale_writer,
    /// which Handle turns into invalidation; a sequence gap invalidates streams but lets the
    /// request continue.
    /// </summary>
    private void VerifyFence(AuthorityFence observed)
    {
        if (writer == 0) return;
        if (observed.WriterEpoch != writer) throw new ProtocolFault("stale_writer");
        if (observed.AppliedSeq != head) InvalidateStreams();
    }
    /// <summary>
    /// Expires the stream first, then returns null for an absent or overflowed stream, so callers
    /// can skip it with ?.
    /// </summary>
    private static Subscription? LiveStream(WorldPeer peer)
    {
        peer.Stream?.Expire();
        var stream = peer.Stream;
        return stream is null || stream.Overflow ? null : stream;
    }
    private void InvalidateStreams()
    {
        foreach (var other in actors.Values) other.Stream?.Invalidate();
    }
    /// <summary>
    /// Takes the gate; the same thread may already hold it when called during a kick. The actor
    /// entry is removed only if this peer is still bound, so closing a displaced connection leaves
    /// its replacement alone. Other streams are told the party left only when the index actually
    /// removed it.
    /// </summary>
    internal void Close(WorldPeer peer)
    {
        lock (gate)
        {
            peer.Closed = true; peer.Stream = null;
            if (peer.Session is { } session && ReferenceEquals(
                actors.GetValueOrDefault(session.ActorId), peer))
            {
                actors.Remove(session.ActorId);
                if (index.RemovePlayer(session.ActorId))
                    foreach (var other in actors.Values)
                        LiveStream(other)?.PartyLeft(session.ActorId, head, tick);
            }
        }
    }
}
