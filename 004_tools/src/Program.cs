/*
 * Bridges a local renderer, which exchanges JSON files in a shared folder, with a world server
 * reached through a length-prefixed JSON stream. Main reads an order, waits for a scene for a
 * cycle that has not closed, and then runs sessions. A failed session is retried with backoff, up
 * to five times. Each session does hello, authentication and a snapshot subscription into a
 * WorldReplica. It then loops: it consumes move.json and action.json, sends the matching requests,
 * and polls deltas until committed sequences are applied. It also refreshes town, fleet and NPC
 * views and writes view.json. Every view write blocks until applied.json echoes the same cycle,
 * stream epoch and revision, and resync_required refusals in the loop are answered by
 * resubscribing.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using Zalvono.LocalIpc;
using Zalvono.World.Protocol;

/// <summary>
/// Holds the whole bridge in Main and its local functions, which share the order, the exchange
/// folder and session state by capture; the two static helpers at the end keep no state.
/// </summary>
internal class Program {
  /// <summary>
  /// Locals declared here outlive individual sessions: joinedActor, projectionRevision,
  /// nativeNpcFileRevision and recoveryAttempts carry across reconnects, while everything inside
  /// RunSession is rebuilt for each connection.
  /// </summary>
  private static async Task Main(string[] args) {
    JsonElement order;
    // File mode needs at least three arguments, with --wait-order first and the third naming an
    // existing file; args[1] is not read, and a nonexistent file falls back to standard input.
    var arrival =
      args.Length > 2 &&
      args[0] == "--wait-order" &&
      File.Exists(args[2]);
    if (arrival) {
      order = JsonDocument.Parse(File.ReadAllText(args[2])).RootElement.Clone();
    } else {
      // The using disposes the parsed document when this block ends, so the root is cloned to keep
      // a usable element.
      using var orderSource = JsonDocument.Parse(Console.OpenStandardInput());
      order = orderSource.RootElement.Clone();
    }
    // Every file the bridge reads or writes lives in this folder; ReadJson, WriteJson, WaitFor and
    // ClosedCycle all resolve names against it.
    var folder = Handoff.FolderFor(order);
    // Set from the accepted scene; ClosedCycle compares closed.json against it and the written
    // files carry it, so the renderer's closed.json and applied.json must echo the same value.
    var cycle = "";
    // bool.Parse accepts only true or false, ignoring case and surrounding whitespace; any other
    // value throws before any file is touched. Self-test mode writes its own move.json and
    // applied.json and prints a PASS line instead of writing transport.json.
    var selftest = bool.Parse(Environment.GetEnvironmentVariable("WRP_SELFTEST") ?? "false");
    // Both flags are set only when the property is the JSON literal true; a string such as "true"
    // leaves them off.
    var steamAccount = order.TryGetProperty("steamAccount", out var steamValue) && steamValue.ValueKind == JsonValueKind.True;
    var bagReferences = order.TryGetProperty("bagReferences", out var bagValue) && bagValue.ValueKind == JsonValueKind.True;
    // Null means no hero has joined yet. Resubscribe sets it after a successful join; from then on
    // every later session must authenticate as the same actor, and ready.json is first written as
    // reconnecting.
    string? joinedActor = order.TryGetProperty("joinedActor", out var joinedValue) ? joinedValue.GetString() : null;
    // Starting projection revision, defaulting to zero. Render pre-increments it, so an order
    // carrying 7 makes the first view.json revision 8.
    var projectionRevision = order.TryGetProperty("projectionRevision", out var revisionValue) && revisionValue.TryGetInt64(out var parsedRevision)
      ? parsedRevision
      : 0L;
    // Counts npc-view.json writes across all sessions, so the revision reported in view.json keeps
    // rising even after a resubscribe replaces the NPC tracker.
    long nativeNpcFileRevision = 0;
    // Counts failed sessions; a successful Resubscribe resets it to zero, so the limit of five
    // counts failures with no completed join in between.
    var recoveryAttempts = 0;
    // Capacity-one semaphores act as wake-up flags: one pending release remembers any number of
    // arrivals until a waiter takes it. commandsArrived shortens the main loop's 100 ms idle wait,
    // and rendererArrived shortens WaitFor's 40 ms polls.
    using var commandsArrived = new SemaphoreSlim(0, 1);
    using var rendererArrived = new SemaphoreSlim(0, 1);
    // Cancelled when the bound game process exits; its token reaches the delays and waits, and
    // Main treats that cancellation as a quiet exit.
    using var gameLifetime = new CancellationTokenSource();
    // SignalArrival is handed over as the callback that turns arrivals in the folder into
    // semaphore releases.
    using var arrivals = new FileArrival(folder, SignalArrival);
    // Used only for the scene wait. Examples: timeoutMs 1000 is raised to 5000, 600000 is lowered
    // to 300000, and a non-integer or absent value gives 300000.
    var waitTimeout = TimeSpan.FromMilliseconds(
      order.TryGetProperty("timeoutMs", out var timeoutValue) && timeoutValue.TryGetInt32(out var parsedWaitTimeout)
        ? Math.Clamp(parsedWaitTimeout, 5_000, 300_000)
        : 300_000);
    Process? gameProcess = null;
    // Account mode ties the bridge to the game process named by parentProcessId. GetProcessById
    // throws ArgumentException when no such process runs, and Main then returns without writing
    // anything.
    if (steamAccount) {
      try {
        gameProcess = Process.GetProcessById(order.GetProperty("parentProcessId").GetInt32());
      } catch (ArgumentException) {
        return;
      }
      // The Exited handler is attached before the HasExited check, so an exit in between is seen
      // either by the check or by the handler cancelling gameLifetime.
      gameProcess.EnableRaisingEvents = true;
      gameProcess.Exited += (_, _) => gameLifetime.Cancel();
      if (gameProcess.HasExited) {
        return;
      }
    }
    // Accepts scene.json only when there is no closed.json or it names a different cycle, so a
    // scene left from a cycle that has already closed is not taken again.
    var scene = await WaitFor("scene.json", s =>
        !File.Exists(Path.Combine(folder, "closed.json")) || Str(ReadJson("closed.json"), "cycle") != Str(s, "cycle"),
      waitTimeout, gameLifetime.Token);
    cycle = Str(scene, "cycle");
    // import.json must hold an entities array; the settlement, the first party other than targetId
    // and the hero found below supply fixture positions, fixture IDs and the fixture hero ID.
    var records = ReadJson("import.json").GetProperty("entities").EnumerateArray().ToArray();
    var primaryId = Str(order, "targetId");
    // First throws InvalidOperationException when no record matches, which ends Main before any
    // session starts.
    var town = records.First(r => Str(r, "kind") == "settlement");
    var neighbor = records.First(r => Str(r, "kind") == "party" && Str(r, "id") != primaryId);
    var hero = records.First(r => Str(r, "kind") == "hero");
    // Runs sessions until one returns normally. RunSession returns after the cycle closes or after
    // a self-test pass, so the break ends the bridge.
    while (!ClosedCycle()) {
      try {
        await RunSession();
        break;
      } catch (OperationCanceledException) when (gameLifetime.IsCancellationRequested) {
        return;
      } catch (Exception exception) when (exception is not OperationCanceledException) {
        if (ClosedCycle()) {
          return;
        }
        recoveryAttempts++;
        if (recoveryAttempts > 5) {
          WriteJson("bridge-ended.json", new { cycle });
          throw;
        }
        // Backoff doubles and is capped at one second: failures one to five wait 100, 200, 400,
        // 800 and 1000 ms, because 100 << 4 is 1600 and Math.Min caps it.
        await Task.Delay(Math.Min(1000, 100 << Math.Min(recoveryAttempts - 1, 4)), gameLifetime.Token);
      }
    }

    // Maps an arrived file name to the semaphore it should wake: move.json and action.json wake
    // the main loop, and applied.json and scene.json wake WaitFor; other names are ignored.
    void SignalArrival(string name) {
      SemaphoreSlim? arrived = name switch {
        "move.json" or "action.json" => commandsArrived,
        "applied.json" or "scene.json" => rendererArrived,
        _ => null
      };
      // CurrentCount is checked to avoid needless releases, but two concurrent arrivals can both
      // see zero; the second one's SemaphoreFullException is swallowed because one pending release
      // is enough.
      if (arrived is not null && arrived.CurrentCount == 0) {
        try {
          arrived.Release();
        } catch (SemaphoreFullException) {
        }
      }
    }

    // The cycle counts as closed when the bound game process has exited or closed.json names the
    // current cycle; without a bound process only the file matters.
    bool ClosedCycle() =>
      (gameProcess?.HasExited ?? false) ||
      (File.Exists(Path.Combine(folder, "closed.json")) &&
       Str(ReadJson("closed.json"), "cycle") == cycle);

    // Fixture mode knows exactly two actor IDs: the first maps to the order's targetId and the
    // second to the neighbouring party's id. Any other ID throws, so a replica holding a third
    // actor makes Render throw.
    string FixtureId(string id) => id switch {
      "00000000-0000-0000-0000-000000000011" => primaryId,
      "00000000-0000-0000-0000-000000000012" => Str(neighbor, "id"),
      _ => throw new InvalidDataException("Unknown fixture map ID")
    };

    // Account mode identifies a party by its PartyId, which must parse as a non-empty GUID in
    // hyphenated D form and is re-emitted in lowercase D form; fixture mode identifies it through
    // its actor ID.
    string PartyIdentity(WorldParty p) {
      if (steamAccount) {
        if (!Guid.TryParseExact(p.PartyId, "D", out var partyId) || partyId == Guid.Empty) {
          throw new InvalidDataException("Account snapshot requires an authoritative party UUID");
        }
        return partyId.ToString("D");
      }
      return FixtureId(p.ActorId);
    }

    // Opens with read, write and delete sharing so the renderer can replace or remove the file
    // while it is read. The clone keeps the element valid after the document is disposed. A
    // nonexistent file throws FileNotFoundException, and malformed JSON throws JsonException.
    JsonElement ReadJson(string name) {
      using var file = new FileStream(
        Path.Combine(folder, name),
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read | FileShare.Write | FileShare.Delete);
      using var document = JsonDocument.Parse(file);
      return document.RootElement.Clone();
    }

    // Checks the file at once, then waits up to 40 ms on rendererArrived between checks, so a
    // signalled arrival is seen early and otherwise the file is polled about 25 times a second.
    // The deadline is tested only after a wait, so even a tiny timeout gets one check; an
    // unmatched file is simply read again later.
    async Task<JsonElement> WaitFor(string name, Func<JsonElement, bool> match, TimeSpan timeout, CancellationToken cancel = default) {
      var watch = Stopwatch.StartNew();
      do {
        if (File.Exists(Path.Combine(folder, name))) {
          var response = ReadJson(name);
          if (match(response)) {
            return response;
          }
        }
        await rendererArrived.WaitAsync(40, cancel);
      } while (watch.Elapsed < timeout);
      throw new TimeoutException("Local renderer acknowledgement timed out for " + name);
    }

    // Writes to a .tmp sibling and then moves it over the target with overwrite, so readers of the
    // folder see the previous or the complete new content rather than a file still being written.
    void WriteJson(string name, object value) {
      var path = Path.Combine(folder, name);
      var temporary = path + ".tmp";
      File.WriteAllText(temporary, JsonSerializer.Serialize(value));
      File.Move(temporary, path, true);
    }

    // One connection's lifetime: connect, hello, authenticate, subscribe, then loop until the
    // cycle closes or self-test passes. All state below belongs to this connection and is captured
    // by the nested local functions, so every session starts from a fresh replica and empty
    // caches.
    async Task RunSession() {
      var started = Stopwatch.StartNew();
      // Join timing is recorded only for the first account-mode join; reconnects skip it because
      // joinedActor is already set, and Resubscribe clears the flag once the join is ready.
      var measuringJoin = steamAccount && joinedActor is null;
      var initialRenderCount = 0;
      long? connectedMs = null;
      long? authenticatedMs = null;
      long? firstSnapshotMs = null;
      // WRP_PEER_SERVER holds a JSON profile whose worldId, buildHash and contentHash are repeated
      // in hello and which is also passed to WorldConnection.Open; an unset variable throws and
      // counts as a failed session in Main.
      var serverProfile = Environment.GetEnvironmentVariable("WRP_PEER_SERVER") ?? throw new ArgumentException("WRP_PEER_SERVER");
      using var document = JsonDocument.Parse(serverProfile);
      var server = document.RootElement;
      var options = new ProtocolOptions {
        WorldId = Str(server, "worldId"),
        BuildHash = Str(server, "buildHash"),
        ContentHash = Str(server, "contentHash")
      };
      // NoDelay sends each small request immediately rather than buffering it, which matters
      // because every Call blocks on reading the reply.
      using var client = new TcpClient {
        NoDelay = true,
        ReceiveTimeout = 10000,
        SendTimeout = 10000
      };
      using var stream = await WorldConnection.Open(client, server, steamAccount, gameLifetime.Token);
      connectedMs = started.ElapsedMilliseconds;
      WriteJoinTiming();
      long rx = 0;
      long tx = 0;
      // Mirrors projectionRevision; Render updates both, and ready.json and the hero progress file
      // read this copy.
      var revision = projectionRevision;
      // Per-session movement command counter; each accepted move advances it by one, the server
      // must echo the same value, and checked arithmetic throws on overflow.
      long movementSequence = 0;
      var clock = Stopwatch.StartNew();
      // Account mode speaks protocol version 5 and fixture mode version 1.
      var version = steamAccount ? 5 : 1;
      var hello = Call(new {
        op = "hello",
        version,
        worldId = options.WorldId,
        buildHash = options.BuildHash,
        contentHash = options.ContentHash
      });
      // The server's advertised feature strings; optional behaviour throughout the session is
      // gated on membership in this set.
      var capabilities = hello.GetProperty("capabilities").EnumerateArray().Select(c => c.GetString()!).ToHashSet();
      // position-batches, hero-names, hero-culture and hero-progress count only under version 5,
      // and hero-allocation additionally needs hero-progress.
      var positionBatches = version == 5 && capabilities.Contains("position-batches");
      var heroNames = version == 5 && capabilities.Contains("hero-names");
      var heroCultures = version == 5 && capabilities.Contains("hero-culture");
      JsonElement? personalCulture = null;
      JsonElement? development = null;
      string? developmentEpoch = null;
      long developmentRevision = 0;
      var heroProgress = version == 5 && capabilities.Contains("hero-progress");
      var heroAllocation = heroProgress && capabilities.Contains("hero-allocation");
      // The server must echo the requested version, and account mode also requires
      // inventory-commands, settlement-presence, recruitment and encounters; lacking any of them
      // ends the session.
      if (hello.GetProperty("version").GetInt32() != version ||
          steamAccount && (!capabilities.Contains("inventory-commands") || !capabilities.Contains("settlement-presence") ||
                           !capabilities.Contains("recruitment") || !capabilities.Contains("encounters"))) {
        throw new InvalidDataException("Unsupported world capabilities");
      }
      // Account mode proves identity through the game over a local pipe; fixture mode sends the
      // WRP_PEER_TOKEN ticket and throws when that variable is unset.
      var authenticated = steamAccount
        ? await RequestSteamProof()
        : Call(new {
            op = "auth",
            ticket = Environment.GetEnvironmentVariable("WRP_PEER_TOKEN") ?? throw new ArgumentException("WRP_PEER_TOKEN")
          });
      JsonElement? difficulty = steamAccount && authenticated.TryGetProperty("difficulty", out var difficultyValue)
        ? difficultyValue.Clone()
        : null;
      var actor = Str(authenticated, "actorId");
      authenticatedMs = started.ElapsedMilliseconds;
      WriteJoinTiming();
      // A reconnect must authenticate as the hero that joined earlier in this process; a different
      // actor ends the session, which Main then retries.
      if (joinedActor is not null && joinedActor != actor) {
        throw new InvalidDataException("Authenticated hero changed during reconnect");
      }
      // The actor must be a non-empty hyphenated GUID; fixture mode also limits it to the two IDs
      // that FixtureId and the hero mapping in Render understand.
      if (!Guid.TryParseExact(actor, "D", out var actorGuid) || actorGuid == Guid.Empty ||
          !steamAccount && actor is not ("00000000-0000-0000-0000-000000000011" or "00000000-0000-0000-0000-000000000012")) {
        throw new InvalidDataException("Unsupported actor");
      }
      // Starting replica with no snapshot applied; the first Resubscribe compares the snapshot's
      // StreamEpoch and AppliedSeq against it before replacing it.
      var replica = new WorldReplica(actor, options, version, positionBatches);
      // renderedBag remembers which ItemStacks instance the last view carried, together with
      // bagEpoch and bagRevision; Render uses them to skip resending unchanged inventory when
      // bagReferences is on.
      object? renderedBag = null;
      string? bagEpoch = null;
      long bagRevision = 0;
      // The private field channel exists only in account mode with a bound game process and the
      // dedicated-field capability; the using disposes it when the session ends.
      using var fieldChannel = steamAccount && gameProcess is not null && capabilities.Contains("dedicated-field")
        ? new LocalFieldDelivery(gameProcess.Id, gameLifetime.Token)
        : null;
      // Due times in session-clock milliseconds; zero makes each check due on the first loop pass.
      long nextFieldOffer = 0;
      long nextWeddingRead = 0;
      JsonElement? wedding = null;
      // Wedding features need the wedding-rescue capability and an enabled field channel, which in
      // turn needs account mode.
      var weddingEnabled = capabilities.Contains("wedding-rescue") && (fieldChannel?.Enabled ?? false);
      string? shopTown = null;
      string? specialTown = null;
      // specialOffer starts as JSON null, and specialTown names the town it belongs to;
      // RefreshShop compares offers structurally to decide whether a render is needed.
      var specialOffer = JsonSerializer.SerializeToElement<object?>(null);
      // Naval commands and ship views need account mode plus both naval-movement and port-fleet.
      var navalMovement = steamAccount && capabilities.Contains("naval-movement") && capabilities.Contains("port-fleet");
      var fleet = new BridgeFleet();
      var npcs = new BridgeNpcParties();
      long nextNpcRead = 0;
      // Town market cache: items, sale bids, town gold and the house offer belong to shopTown and
      // are shown only while the current settlement equals it; refreshShopAt schedules the next
      // refresh.
      var shopItems = JsonSerializer.SerializeToElement(Array.Empty<object>());
      var saleOffers = JsonSerializer.SerializeToElement(Array.Empty<object>());
      long? townGold = null;
      var houseOffer = JsonSerializer.SerializeToElement<object?>(null);
      long refreshShopAt = 0;
      var snapshotBytes = 0;
      var subscriptions = 0;
      // The first subscription renders the initial view and waits for the renderer before anything
      // else; origin is read afterwards, so self-test measures displacement from the first
      // snapshot's position.
      await Resubscribe();
      var origin = replica.Parties[actor];
      // Self-test queues its own one-tile step with dx 1, tagged with the current cycle and stream
      // epoch so it passes the move checks below.
      if (selftest) {
        WriteJson("move.json", new { cycle, streamEpoch = replica.StreamEpoch, dx = 1, dy = 0 });
      }
      long? confirmedMs = null;
      long nextClockWrite = 0;
      // Each pass handles wedding status, field offers, one move, one action, polling, NPCs, fleet
      // and market refreshes and result files, then idles up to 100 ms unless a command file
      // arrives.
      while (!ClosedCycle()) {
        // Wedding status is polled at most every 1200 ms, and only while in settlement ROT_town3
        // or while a rescue view is held, so a held rescue can still be cleared after leaving the
        // town.
        if (weddingEnabled && clock.ElapsedMilliseconds >= nextWeddingRead &&
            (replica.CurrentSettlementId == "ROT_town3" || wedding.HasValue)) {
          nextWeddingRead = clock.ElapsedMilliseconds + 1200;
          var weddingStatus = Call(new { op = "weddingStatus" }, allowRefusal: true);
          if (weddingStatus.GetProperty("ok").GetBoolean()) {
            var rescue = weddingStatus.GetProperty("rescue");
            JsonElement? currentRescue = rescue.ValueKind == JsonValueKind.Object ? rescue : null;
            // Comparing raw JSON text detects any change, including a rescue appearing or
            // disappearing, and only then re-renders.
            if (currentRescue?.GetRawText() != wedding?.GetRawText()) {
              wedding = currentRescue;
              await Render();
            }
          } else if (Str(weddingStatus, "code") == "resync_required") {
            // After a resubscribe the pass restarts, so every later step sees the new replica and
            // stream epoch.
            await Resubscribe();
            continue;
          }
        }
        // The wedding field ID comes from the held rescue when its fieldId is a string; GetGuid
        // throws if that string is not a GUID.
        Guid? weddingField = wedding is { } rescueView && rescueView.GetProperty("fieldId").ValueKind == JsonValueKind.String
          ? rescueView.GetProperty("fieldId").GetGuid()
          : null;
        // An active own encounter takes priority over the wedding field; with neither, fieldId is
        // null and NeedsOffer decides whether anything is owed.
        Guid? fieldId = replica.OwnEncounter is { Phase: "active" } activeEncounter ? activeEncounter.EncounterId : weddingField;
        if ((fieldChannel?.NeedsOffer(fieldId) ?? false) && clock.ElapsedMilliseconds >= nextFieldOffer) {
          nextFieldOffer = clock.ElapsedMilliseconds + 500;
          var resync = false;
          try {
            // Wedding admission is requested only when the chosen field is the wedding field;
            // otherwise the encounter's admission is fetched. Refusals return normally and offer
            // nothing, so the request repeats after the 500 ms throttle.
            var admission = fieldId == weddingField && weddingField.HasValue
              ? Call(new { op = "weddingAdmission" }, allowRefusal: true)
              : Call(new { op = "fieldAdmission", encounterId = fieldId }, allowRefusal: true);
            if (admission.GetProperty("ok").GetBoolean() && !admission.GetProperty("closed").GetBoolean()) {
              var offer = admission.GetProperty("field");
              // The admitted field must name this actor and the party ID the replica holds for it;
              // otherwise the session ends instead of handing the field to the channel.
              if (offer.GetProperty("actorId").GetGuid() != actorGuid ||
                  offer.GetProperty("partyId").GetGuid().ToString("D") != replica.Parties[actor].PartyId) {
                throw new InvalidDataException("Wrong private field owner");
              }
              fieldChannel!.Offer(offer);
            }
          } catch (ProtocolFault fault) when (fault.Code == "resync_required") {
            resync = true;
          }
          if (resync) {
            await Resubscribe();
            continue;
          }
        }
        // Move state for this pass: expectedX and expectedY stay set only for an accepted move,
        // committedSeq is the server sequence the projection must reach, and moveRendered records
        // that a delta reply already showed it.
        var movePath = Path.Combine(folder, "move.json");
        int? expectedX = null;
        int? expectedY = null;
        long? committedSeq = null;
        long? moveApplied = null;
        var moveRendered = false;
        if (File.Exists(movePath)) {
          var move = ReadJson("move.json");
          var moveCurrent = replica.Parties[actor];
          // A move is honoured only when fromX and fromY are both absent or both integers equal to
          // the party's current tile, when its cycle and stream epoch are current, and while the
          // party is in no settlement and no encounter; any other move file is dropped without a
          // request.
          if ((!move.TryGetProperty("fromX", out var moveX) && !move.TryGetProperty("fromY", out _) ||
               moveX.ValueKind == JsonValueKind.Number && moveX.TryGetInt32(out var moveFromX) && moveFromX == moveCurrent.X &&
               move.TryGetProperty("fromY", out var moveY) && moveY.ValueKind == JsonValueKind.Number &&
               moveY.TryGetInt32(out var moveFromY) && moveFromY == moveCurrent.Y) &&
              Str(move, "cycle") == cycle && Str(move, "streamEpoch") == replica.StreamEpoch &&
              replica.CurrentSettlementId is null && replica.OwnEncounter is null) {
            var stepX = move.GetProperty("dx").GetInt32();
            var stepY = move.GetProperty("dy").GetInt32();
            // Each axis step must be -1, 0 or 1, and not both zero: dx 1 with dy -1 is a diagonal
            // step, while dx 2, or 0 and 0, throws.
            if (stepX == 0 && stepY == 0 || stepX is < -1 or > 1 || stepY is < -1 or > 1) {
              throw new InvalidDataException("Invalid map step");
            }
            expectedX = checked(moveCurrent.X + stepX);
            expectedY = checked(moveCurrent.Y + stepY);
            var next = checked(movementSequence + 1);
            // With move-delta, the request is built by a factory, so a retry after resubscribing
            // carries the new stream epoch and Through; when the factory is supplied, the plain
            // move object is never sent.
            var useDelta = capabilities.Contains("move-delta");
            var response = await IssueCommand(
              new { op = "move", x = expectedX, y = expectedY, commandSeq = next },
              useDelta
                ? new Func<object>(() => new {
                    op = "moveDelta",
                    x = expectedX,
                    y = expectedY,
                    commandSeq = next,
                    streamEpoch = replica.StreamEpoch,
                    through = replica.Through
                  })
                : null);
            // A successful moveDelta reply nests the move receipt under receipt beside the delta;
            // a refused moveDelta reply, or a plain move reply, is the receipt itself.
            var receipt = useDelta && response.GetProperty("ok").GetBoolean()
              ? response.GetProperty("receipt") : response;
            if (!receipt.GetProperty("ok").GetBoolean()) {
              // These refusal codes are ordinary game outcomes and only cancel the position check
              // below; any other refusal ends the session.
              if (Str(receipt, "code") is not ("party_in_encounter" or "in_settlement" or "move_too_far" or "sea_step_blocked" or "party_at_sea")) {
                throw new InvalidOperationException("Server refused move: " + Str(receipt, "code"));
              }
              expectedX = null;
              expectedY = null;
            } else {
              // An accepted move must echo this actor, the sequence just sent and exactly the
              // requested tile before the counter advances.
              if (Str(receipt, "actorId") != actor || receipt.GetProperty("commandSeq").GetInt64() != next ||
                  receipt.GetProperty("x").GetInt32() != expectedX || receipt.GetProperty("y").GetInt32() != expectedY) {
                throw new InvalidDataException("Unexpected movement acknowledgement");
              }
              movementSequence = next;
              // appliedSeq is the server sequence holding the move; the poll loop below waits
              // until the replica reaches it, and moveApplied keeps it for the arrival check at
              // the end of the pass.
              committedSeq = receipt.GetProperty("appliedSeq").GetInt64();
              moveApplied = committedSeq;
              if (useDelta) {
                if (ApplyDelta(response.GetProperty("delta"))) {
                  await Render();
                }
                // When the delta already carried the replica to the committed sequence, polling
                // may be skipped for this pass.
                moveRendered = replica.AppliedSeq >= committedSeq.Value;
              }
            }
          }
          // The move file is removed whether it was sent or ignored, so each file is processed
          // once.
          File.Delete(movePath);
        }
        var actionPath = Path.Combine(folder, "action.json");
        JsonElement? actionAck = null;
        JsonElement? actionStatus = null;
        JsonElement? siegeTargets = null;
        JsonElement? marketPage = null;
        string? actionCycle = null;
        string? actionEpoch = null;
        var commandId = Guid.Empty;
        // Action files are processed only in account mode; fixture mode neither reads nor deletes
        // them.
        if (steamAccount && File.Exists(actionPath)) {
          var action = ReadJson("action.json");
          actionCycle = Str(action, "cycle");
          actionEpoch = Str(action, "streamEpoch");
          // commandId must be a hyphenated GUID, or ParseExact throws; it is echoed in
          // action-result.json and must come back in each command acknowledgement.
          commandId = Guid.ParseExact(Str(action, "commandId"), "D");
          // An action written for another cycle or stream epoch is not sent; it gets a synthetic
          // stale_stream refusal, so the renderer still receives a result and the file is removed.
          if (actionCycle != cycle || actionEpoch != replica.StreamEpoch) {
            actionAck = JsonSerializer.SerializeToElement(new { ok = false, code = "stale_stream" });
          } else {
            var op = Str(action, "op");
            string? modifierId = action.TryGetProperty("modifierId", out var modifier)
              ? modifier.GetString() : null;
            // Translates the renderer's op into a server request. Arms are tried in order and the
            // first match wins, so the red_wedding startStory arm, adminRoster with afterActorId
            // and quoted buyItem must stay ahead of their general forms. A gated op without its
            // capability falls to a later arm for the same op, or to the throw when none remains.
            object request = op switch {
              "buyShip" or "loadShip" or "dockShip" or "unloadShip" or "departPort" when navalMovement
                => BridgeFleet.Command(op, commandId, action),
              "chooseHeroName" when heroNames
                => new { op, commandId, name = Str(action, "name") },
              "chooseHeroCulture" when heroCultures
                => new { op, commandId, cultureId = Str(action, "cultureId") },
              "allocateHeroPoints" when heroAllocation
                => new {
                     op,
                     commandId,
                     expectedRevision = action.GetProperty("expectedRevision").GetInt64(),
                     attributes = action.GetProperty("attributes"),
                     focus = action.GetProperty("focus")
                   },
              "adminGrantSkillXp" when heroProgress
                => new {
                     op,
                     commandId,
                     targetActorId = action.GetProperty("targetActorId").GetGuid(),
                     skillId = Str(action, "skillId"),
                     rawXp = action.GetProperty("rawXp").GetInt32()
                   },
              "joinWedding" when weddingEnabled
                => new { op, commandId },
              "storyStatus" when capabilities.Contains("story-control")
                => new { op },
              "startStory" when capabilities.Contains("story-control") && Str(action, "storyId") == "red_wedding"
                => new { op, commandId, storyId = "red_wedding", allowRobbDeath = action.GetProperty("allowRobbDeath").GetBoolean() },
              "startStory" when capabilities.Contains("story-control")
                => new { op, commandId, storyId = Str(action, "storyId") },
              "adminRoster" when capabilities.Contains("world-administration") && action.TryGetProperty("afterActorId", out var after)
                => new { op, afterActorId = after.GetGuid() },
              "adminRoster" when capabilities.Contains("world-administration")
                => new { op },
              "adminResolve" when capabilities.Contains("world-administration")
                => new { op, steamId = Str(action, "steamId") },
              "adminGameplay" when capabilities.Contains("admin-gameplay")
                => AdministrationCommand(action, commandId),
              "adminAction" when capabilities.Contains("world-administration")
                => new { op, commandId, action = Str(action, "action"), targetActorId = Str(action, "targetActorId") },
              "adminBan" when capabilities.Contains("world-administration")
                => new {
                     op = "adminAction",
                     commandId,
                     action = "ban",
                     targetActorId = Str(action, "targetActorId"),
                     durationMinutes = action.GetProperty("durationMinutes").GetInt32()
                   },
              "marketLots" when capabilities.Contains("player-market")
                => new {
                     op,
                     limit = 20,
                     afterSeq = action.TryGetProperty("afterSeq", out var afterSeqValue) ? afterSeqValue.GetInt64() : 0L,
                     mineOnly = action.TryGetProperty("mineOnly", out var mineOnlyValue) && mineOnlyValue.GetBoolean()
                   },
              "listMarketLot" when capabilities.Contains("player-market")
                => new {
                     op,
                     commandId,
                     itemId = Str(action, "itemId"),
                     modifierId,
                     quantity = action.GetProperty("quantity").GetInt32(),
                     unitPrice = action.GetProperty("unitPrice").GetInt32()
                   },
              "buyMarketLot" when capabilities.Contains("player-market")
                => new {
                     op,
                     commandId,
                     lotId = action.GetProperty("lotId").GetGuid(),
                     quantity = action.GetProperty("quantity").GetInt32(),
                     acceptedUnitPrice = action.GetProperty("acceptedUnitPrice").GetInt32()
                   },
              "cancelMarketLot" when capabilities.Contains("player-market")
                => new { op, commandId, lotId = action.GetProperty("lotId").GetGuid() },
              "siegeTargets" when capabilities.Contains("dedicated-siege") && (fieldChannel?.Enabled ?? false)
                => new { op, townId = Str(action, "townId") },
              "startSiege" when capabilities.Contains("dedicated-siege") && (fieldChannel?.Enabled ?? false)
                => new { op, commandId, townId = Str(action, "townId"), targetPartyId = Str(action, "targetPartyId") },
              "startBanditEncounter" when capabilities.Contains("bandit-encounters") && (fieldChannel?.Enabled ?? false)
                => new { op, commandId, nativeKey = Str(action, "nativeKey") },
              "startEncounter"
                => new { op, commandId, targetPartyId = Str(action, "targetPartyId") },
              "returnFromEncounter"
                => new { op, commandId, encounterId = Str(action, "encounterId") },
              "recruitTroop"
                => new {
                     op,
                     commandId,
                     townId = Str(action, "townId"),
                     troopId = Str(action, "troopId"),
                     quantity = action.GetProperty("quantity").GetInt32()
                   },
              "meetSpecialRecruiter" when capabilities.Contains("special-recruiters")
                => new {
                     op,
                     commandId,
                     townId = Str(action, "townId"),
                     npcId = Str(action, "npcId"),
                     locationId = Str(action, "locationId")
                   },
              "recruitSpecialTroop" when capabilities.Contains("special-recruiters")
                => new {
                     op,
                     commandId,
                     townId = Str(action, "townId"),
                     npcId = Str(action, "npcId"),
                     locationId = Str(action, "locationId"),
                     troopId = Str(action, "troopId"),
                     quantity = action.GetProperty("quantity").GetInt32(),
                     acceptedUnitPrice = action.GetProperty("acceptedUnitPrice").GetInt32()
                   },
              "recruitHouseTroop" when capabilities.Contains("house-recruitment")
                => new {
                     op,
                     commandId,
                     townId = Str(action, "townId"),
                     npcId = Str(action, "npcId"),
                     troopId = Str(action, "troopId"),
                     quantity = action.GetProperty("quantity").GetInt32(),
                     acceptedUnitPrice = action.GetProperty("acceptedUnitPrice").GetInt32()
                   },
              "enterSettlement"
                => new { op, commandId, townId = Str(action, "townId") },
              "leaveSettlement"
                => new { op, commandId },
              "sellItem" when capabilities.Contains("town-sales")
                => new {
                     op,
                     commandId,
                     townId = Str(action, "townId"),
                     itemId = Str(action, "itemId"),
                     modifierId,
                     quantity = action.GetProperty("quantity").GetInt32(),
                     acceptedUnitPrice = action.GetProperty("acceptedUnitPrice").GetInt32()
                   },
              "buyItem" when capabilities.Contains("quoted-purchase")
                => new {
                     op,
                     commandId,
                     townId = Str(action, "townId"),
                     itemId = Str(action, "itemId"),
                     modifierId,
                     quantity = action.GetProperty("quantity").GetInt32(),
                     acceptedUnitPrice = action.GetProperty("acceptedUnitPrice").GetInt32()
                   },
              "buyItem"
                => new {
                     op,
                     commandId,
                     townId = Str(action, "townId"),
                     itemId = Str(action, "itemId"),
                     modifierId,
                     quantity = action.GetProperty("quantity").GetInt32()
                   },
              "transferItem"
                => new {
                     op,
                     commandId,
                     toActorId = Str(action, "toActorId"),
                     itemId = Str(action, "itemId"),
                     modifierId,
                     quantity = action.GetProperty("quantity").GetInt32()
                   },
              _ => throw new InvalidDataException("Unsupported map order")
            };
            JsonElement result;
            // adminRoster first checks the caller's role with adminStatus. A refused status is
            // passed through, and a role other than owner or admin becomes a synthetic
            // admin_forbidden refusal. Only after both checks is the roster requested.
            if (op == "adminRoster") {
              var status = await IssueCommand(new { op = "adminStatus" });
              if (!status.GetProperty("ok").GetBoolean()) {
                result = status;
              } else if (Str(status, "role") is not ("owner" or "admin")) {
                result = JsonSerializer.SerializeToElement(new { ok = false, code = "admin_forbidden" });
              } else {
                result = await IssueCommand(request);
                if (result.GetProperty("ok").GetBoolean()) {
                  // The renderer gets one combined status: role and flags from adminStatus, online
                  // players, restrictions and paging from the roster, and skill IDs from the hero
                  // development view when one was loaded.
                  actionStatus = JsonSerializer.SerializeToElement(new {
                    role = Str(status, "role"),
                    selfActorId = actor,
                    online = result.GetProperty("online"),
                    adminSkillIds = development?.GetProperty("skills").EnumerateArray().Select(skill => Str(skill, "skillId")).ToArray(),
                    gameplayAvailable = capabilities.Contains("admin-gameplay"),
                    storyAvailable = capabilities.Contains("story-control"),
                    personalMode = status.TryGetProperty("personalMode", out var personalMode) && personalMode.GetBoolean(),
                    adminItemIds = status.TryGetProperty("adminItemIds", out var adminItems) ? adminItems : (JsonElement?)null,
                    restrictions = result.GetProperty("restrictions"),
                    delegates = result.TryGetProperty("delegates", out var delegates) ? delegates : (JsonElement?)null,
                    nextAfter = result.TryGetProperty("nextAfter", out var nextAfter) ? nextAfter.GetString() : null
                  });
                }
              }
            } else {
              result = await IssueCommand(request);
              // The story catalogue is accepted only when the server reports canStart; otherwise
              // the renderer sees admin_forbidden, as for a non-admin roster request.
              if (op == "storyStatus" && result.GetProperty("ok").GetBoolean()) {
                if (Str(result, "type") != op || result.GetProperty("stories").ValueKind != JsonValueKind.Array) {
                  throw new InvalidDataException("Unexpected story catalogue");
                }
                if (result.GetProperty("canStart").GetBoolean()) {
                  actionStatus = result;
                } else {
                  result = JsonSerializer.SerializeToElement(new { ok = false, code = "admin_forbidden" });
                }
              }
              // A started story must echo the requested storyId and this commandId.
              if (op == "startStory" && result.GetProperty("ok").GetBoolean()) {
                if (Str(result, "type") != op || Str(result, "storyId") != Str(action, "storyId") ||
                    result.GetProperty("commandId").GetGuid() != commandId) {
                  throw new InvalidDataException("Unexpected story receipt");
                }
                actionStatus = result;
              }
              // Meeting a special recruiter clears specialTown so the next RefreshShop fetches the
              // special offer again; inside a settlement that refresh happens at once.
              if (op == "meetSpecialRecruiter" && result.GetProperty("ok").GetBoolean()) {
                specialTown = null;
                if (replica.CurrentSettlementId is not null && RefreshShop()) {
                  await Render();
                }
              }
              // An auction page must be for the settlement the replica is currently in.
              if (op == "marketLots" && result.GetProperty("ok").GetBoolean()) {
                if (Str(result, "type") != op ||
                    Str(result, "townId") != replica.CurrentSettlementId ||
                    result.GetProperty("lots").ValueKind != JsonValueKind.Array) {
                  throw new InvalidDataException("Unexpected auction page");
                }
                marketPage = result;
              }
              // Siege targets are rewrapped with only townId and targets for action-result.json.
              if (op == "siegeTargets" && result.GetProperty("ok").GetBoolean()) {
                if (Str(result, "type") != op ||
                    Str(result, "townId") != Str(action, "townId") ||
                    result.GetProperty("targets").ValueKind != JsonValueKind.Array) {
                  throw new InvalidDataException("Unexpected siege target list");
                }
                siegeTargets = JsonSerializer.SerializeToElement(new {
                  townId = Str(result, "townId"),
                  targets = result.GetProperty("targets")
                });
              }
              if (op == "adminResolve" && result.GetProperty("ok").GetBoolean()) {
                actionStatus = JsonSerializer.SerializeToElement(new {
                  actorId = result.GetProperty("actorId").GetGuid()
                });
              }
              if (op == "adminGameplay" && result.GetProperty("ok").GetBoolean()) {
                if (Str(result, "action") != Str(action, "action")) {
                  throw new InvalidDataException("Unexpected admin action acknowledgement");
                }
                actionStatus = JsonSerializer.SerializeToElement(new {
                  action = Str(result, "action"),
                  personalMode = result.GetProperty("personalMode").GetBoolean()
                });
              }
            }
            actionAck = result;
            if (result.GetProperty("ok").GetBoolean()) {
              // Successful command replies must echo commandId and a type equal to the op, with
              // adminBan answered as adminAction; the listed query ops send no commandId and skip
              // this check.
              if (op is not ("adminRoster" or "adminResolve" or "siegeTargets" or "marketLots" or "storyStatus") &&
                  (result.GetProperty("commandId").GetGuid() != commandId ||
                   Str(result, "type") != (op == "adminBan" ? "adminAction" : op))) {
                throw new InvalidDataException("Unexpected map acknowledgement");
              }
              // Ops that advance world state raise committedSeq to their appliedSeq, combined with
              // any move sequence from this pass by Math.Max; the excluded ops leave committedSeq
              // untouched.
              if (op is not ("adminAction" or "adminRoster" or "storyStatus" or "joinWedding" or "adminBan" or
                  "adminResolve" or "siegeTargets" or "marketLots" or "startStory")) {
                committedSeq = Math.Max(committedSeq.GetValueOrDefault(), result.GetProperty("appliedSeq").GetInt64());
              }
            }
          }
        }
        var pollWatch = Stopwatch.StartNew();
        // Polling runs on nearly every pass: it is skipped only when a move delta already reached
        // the committed state, no action was handled, and no NPC read is due through poll-npcs.
        if (!moveRendered || actionAck.HasValue || capabilities.Contains("poll-npcs") && NpcsDue()) {
          // Repeats until the replica's applied sequence reaches committedSeq; with nothing
          // committed it runs once.
          do {
            var resync = false;
            try {
              var pollAck = capabilities.Contains("poll-ack");
              var withNpcs = pollAck && capabilities.Contains("poll-npcs") && NpcsDue();
              // The request shape follows capabilities: with poll-ack the server is told the
              // replica's Through, and with poll-npcs the NPC cursor is sent along.
              var poll = withNpcs
                ? Call(new { op = "poll", streamEpoch = replica.StreamEpoch, through = replica.Through, npcAfter = npcs.Through })
                : pollAck
                  ? Call(new { op = "poll", streamEpoch = replica.StreamEpoch, through = replica.Through })
                  : Call(new { op = "poll", streamEpoch = replica.StreamEpoch });
              var changed = ApplyDelta(poll);
              var npcsChanged = withNpcs && ApplyNpcs(poll.GetProperty("npcs"));
              // A render follows any world or NPC change; an explicit ack of Through is sent only
              // for world changes, and under poll-ack only while an action result is pending.
              if (changed | npcsChanged) {
                await Render();
                if (changed && (!pollAck || actionAck.HasValue)) {
                  Call(new { op = "ack", streamEpoch = replica.StreamEpoch, through = replica.Through });
                }
              }
            } catch (ProtocolFault fault) when (fault.Code == "resync_required") {
              resync = true;
            }
            if (resync) {
              await Resubscribe();
            }
            // World age is written to clock.json at most once per second, only in account mode and
            // only once the replica has a value.
            if (steamAccount && replica.WorldAgeMs.HasValue && clock.ElapsedMilliseconds >= nextClockWrite) {
              WriteJson("clock.json", new { cycle, streamEpoch = replica.StreamEpoch, worldAgeMs = replica.WorldAgeMs });
              nextClockWrite = clock.ElapsedMilliseconds + 1000;
            }
            // Twelve seconds of polling without reaching the committed sequence ends the session,
            // and Main then retries with a new connection.
            if (committedSeq.HasValue && replica.AppliedSeq < committedSeq && pollWatch.Elapsed > TimeSpan.FromSeconds(12)) {
              throw new TimeoutException("Committed order did not reach projection");
            }
          } while (committedSeq.HasValue && replica.AppliedSeq < committedSeq);
        }
        // Without poll-npcs, NPCs are read with a separate npcParties request, and the next read
        // is pushed one second out even after a resync refusal.
        if (!capabilities.Contains("poll-npcs") && NpcsDue()) {
          var resync = false;
          try {
            var npcParties = Call(new { op = "npcParties", streamEpoch = replica.StreamEpoch, after = npcs.Through });
            if (ApplyNpcs(npcParties)) {
              await Render();
            }
          } catch (ProtocolFault fault) when (fault.Code == "resync_required") {
            resync = true;
          }
          if (resync) {
            await Resubscribe();
          }
          nextNpcRead = clock.ElapsedMilliseconds + 1000;
        }
        // The fleet is refreshed after any handled action, whenever the fleet view belongs to a
        // settlement other than the current one, and on its own schedule while inside a
        // settlement.
        if (navalMovement && (actionAck.HasValue || fleet.Town != replica.CurrentSettlementId ||
            replica.CurrentSettlementId is not null && clock.ElapsedMilliseconds >= fleet.RefreshAfter)) {
          var resync = false;
          try {
            if (RefreshFleet()) {
              await Render();
            }
          } catch (ProtocolFault fault) when (fault.Code == "resync_required") {
            resync = true;
          }
          if (resync) {
            await Resubscribe();
          }
        }
        // The market is refreshed after any handled action, every five seconds, or on entering a
        // different settlement; a not_in_settlement refusal arrives here as resync_required.
        if (capabilities.Contains("town-offers") && replica.CurrentSettlementId is not null &&
            (actionAck.HasValue || clock.ElapsedMilliseconds >= refreshShopAt || shopTown != replica.CurrentSettlementId)) {
          var resync = false;
          try {
            if (RefreshShop()) {
              await Render();
            }
          } catch (ProtocolFault fault) when (fault.Code == "resync_required") {
            resync = true;
          }
          if (resync) {
            await Resubscribe();
          }
        }
        // The result is written before action.json is deleted. code is set only for refusals,
        // appliedSeq only for successes that carry it, and replay copies the server's flag on
        // successes.
        if (actionAck is { } ack) {
          var ok = ack.GetProperty("ok").GetBoolean();
          WriteJson("action-result.json", new {
            cycle = actionCycle,
            streamEpoch = replica.StreamEpoch,
            requestStreamEpoch = actionEpoch,
            commandId,
            ok,
            adminResult = actionStatus,
            siegeResult = siegeTargets,
            marketResult = marketPage,
            code = ok ? null : Str(ack, "code"),
            appliedSeq = ok && ack.TryGetProperty("appliedSeq", out var appliedSeq) ? appliedSeq.GetInt64() : (long?)null,
            encounterId = ack.TryGetProperty("encounterId", out var encounterValue) ? encounterValue.GetGuid() : (Guid?)null,
            replay = ok && ack.TryGetProperty("replay", out var replay) && replay.GetBoolean()
          });
          File.Delete(actionPath);
        }
        // After an accepted move, the party must stand on the requested tile once the projection
        // holds the move's sequence. When the replica has already advanced past that sequence, a
        // mismatch is tolerated because later events may have moved the party; self-test never
        // tolerates it.
        if (expectedX.HasValue) {
          var party = replica.Parties[actor];
          var arrived = party.X == expectedX && party.Y == expectedY;
          if (!arrived && (selftest || replica.AppliedSeq <= moveApplied)) {
            throw new InvalidDataException("Confirmed position not applied");
          }
          if (arrived) {
            // confirmedMs keeps only the first confirmed arrival in this session.
            confirmedMs ??= clock.ElapsedMilliseconds;
          }
          // Self-test prints one JSON summary and leaves the loop, which also skips
          // transport.json.
          if (selftest) {
            Console.WriteLine(JsonSerializer.Serialize(new {
              result = "PASS",
              transport = "real loopback, simulated renderer acknowledgement",
              snapshotBytes,
              rx,
              tx,
              duplicateEvents = 0,
              confirmedMs,
              firstRenderMs = (long?)null,
              parties = replica.Parties.Count,
              towns = replica.Towns.Count,
              dx = party.X - origin.X,
              dy = party.Y - origin.Y,
              through = replica.Through
            }));
            break;
          }
        }
        // Idles up to 100 ms; a move or action arrival releases commandsArrived and ends the wait
        // early, and game exit cancels it.
        await commandsArrived.WaitAsync(100, gameLifetime.Token);

        // NPC reads happen only in account mode with native-npc-parties, at most once per second,
        // outside encounters, and not in a pass that handled an action.
        bool NpcsDue() =>
          steamAccount && capabilities.Contains("native-npc-parties") &&
          clock.ElapsedMilliseconds >= nextNpcRead && replica.OwnEncounter is null && !actionAck.HasValue;
      }
      // Transport statistics for the finished session; rx and tx count framed bytes, including the
      // four-byte headers.
      if (!selftest) {
        WriteJson("transport.json", new {
          snapshotBytes,
          subscriptions,
          rx,
          tx,
          duplicateEvents = 0,
          confirmedMs,
          elapsedMs = started.ElapsedMilliseconds
        });
      }

      // Overwrites bridge-join-timing.json with whichever milestones are known so far; readyMs is
      // passed only by the final write in Resubscribe. IO and access errors are ignored, so timing
      // cannot end a session.
      void WriteJoinTiming(long? readyMs = null) {
        if (!measuringJoin) {
          return;
        }
        try {
          WriteJson("bridge-join-timing.json", new {
            connectedMs,
            authenticatedMs,
            firstSnapshotMs,
            readyMs,
            initialRenderCount
          });
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
      }

      // Schedules the next NPC read one second out before applying, so an unchanged reply also
      // throttles. On a change it writes npc-view.json with the next file revision; a replica
      // without a stream epoch throws.
      bool ApplyNpcs(JsonElement response) {
        nextNpcRead = clock.ElapsedMilliseconds + 1000;
        if (!npcs.Apply(response, replica.StreamEpoch ?? throw new InvalidDataException("Missing NPC stream"))) {
          return false;
        }
        WriteJson("npc-view.json", new {
          cycle,
          streamEpoch = replica.StreamEpoch,
          revision = ++nativeNpcFileRevision,
          parties = npcs.Rows
        });
        return true;
      }

      // Replaces the replica with a fresh snapshot and brings renderer and server back to a ready
      // state. join_busy is retried with jittered backoff while busyWait is within MaxJoinAge,
      // without using up attempts. Each resync_required uses one of MaxSnapshotAttempts. Other
      // failures propagate to the caller.
      async Task Resubscribe() {
        if (joinedActor is not null) {
          WriteJson("ready.json", new {
            cycle,
            connection = "reconnecting"
          });
        }
        var busyWait = Stopwatch.StartNew();
        var busyReplies = 0;
        var attempt = 0;
        while (attempt < options.MaxSnapshotAttempts) {
          gameLifetime.Token.ThrowIfCancellationRequested();
          if (ClosedCycle()) {
            throw new OperationCanceledException("Map closed before snapshot application");
          }
          try {
            // The subscribe request gains only flags the negotiated capabilities allow; the field
            // content hash is read from an embedded resource and sent when the field channel is
            // enabled and rot-field-content-v1 is advertised.
            var request = new Dictionary<string, object?> { ["op"] = "subscribe" };
            if ((fieldChannel?.Enabled ?? false) && capabilities.Contains("rot-field-content-v1")) {
              using var manifest = typeof(Program).Assembly.GetManifestResourceStream("rot-field-contract.sha256")!;
              using var content = new StreamReader(manifest);
              request["fieldContentSha256"] = content.ReadToEnd().Trim();
            }
            if ((fieldChannel?.Enabled ?? false) && capabilities.Contains("dedicated-siege")) request["siegeMissions"] = true;
            if (positionBatches) request["positionBatches"] = true;
            if (heroNames) request["heroNames"] = true;
            if (navalMovement) request["shipHulls"] = true;
            if (navalMovement && capabilities.Contains("shipyard-offers")) request["shipModels"] = true;
            var response = Call(request);
            var replacement = new WorldReplica(actor, options, version, positionBatches);
            // The snapshot goes into a separate replica first, so a rejected snapshot leaves the
            // current replica untouched.
            replacement.ApplySnapshot(response);
            // A replacement must start a new stream epoch and must not fall behind the sequence
            // already applied; otherwise InvalidDataException is thrown, which is not retried
            // here.
            if (replacement.StreamEpoch == replica.StreamEpoch ||
                replacement.AppliedSeq < replica.AppliedSeq) {
              throw new InvalidDataException("Replacement snapshot regressed or reused its stream epoch");
            }
            // Caches tied to the old stream are dropped: the market view, fleet and NPC tracker
            // restart, and an NPC read becomes due at once.
            replica = replacement;
            shopTown = null;
            fleet = new();
            npcs = new();
            nextNpcRead = 0;
            subscriptions++;
            snapshotBytes = response.GetProperty("snapshotBytes").GetInt32();
            if (firstSnapshotMs is null) {
              firstSnapshotMs = started.ElapsedMilliseconds;
              WriteJoinTiming();
            }
            // The snapshot view must be acknowledged within MaxJoinAge instead of the usual 15
            // seconds.
            await Render(options.MaxJoinAge);
            // snapshotApplied reports which snapshot and hash the renderer now shows. The server
            // may answer with deltas that arrived meanwhile; each is applied and rendered, then
            // ready is requested again with the new Through until a ready reply arrives.
            var ready = capabilities.Contains("snapshot-ready")
              ? Call(new { op = "snapshotApplied", snapshotId = replica.SnapshotId, streamEpoch = replica.StreamEpoch, hash = replica.Hash, readyIfCurrent = true })
              : Call(new { op = "snapshotApplied", snapshotId = replica.SnapshotId, streamEpoch = replica.StreamEpoch, hash = replica.Hash });
            while (Str(ready, "type") == "delta") {
              if (ApplyDelta(ready)) await Render(options.MaxJoinAge);
              ready = Call(new { op = "ready", streamEpoch = replica.StreamEpoch, through = replica.Through });
            }
            // The final ready reply must confirm exactly the replica's stream epoch and Through,
            // or the session ends.
            if (Str(ready, "type") != "ready" || Str(ready, "streamEpoch") != replica.StreamEpoch || ready.GetProperty("through").GetInt64() != replica.Through) {
              throw new InvalidDataException("Unexpected ready response");
            }
            // Market and fleet views are reloaded for the new stream, and one more render happens
            // only when one of these private views changed or was loaded.
            var refresh = capabilities.Contains("town-offers") && replica.CurrentSettlementId is not null &&
                RefreshShop();
            if (navalMovement && RefreshFleet()) refresh = true;
            // Culture and hero progress are private views outside the snapshot; both are fetched
            // on every subscribe when supported, and each forces a render.
            if (heroCultures) {
              var culture = Call(new { op = "heroCulture" });
              if (Str(culture, "type") != "heroCulture" || culture.GetProperty("allowed").ValueKind != JsonValueKind.Array) {
                throw new InvalidDataException("Invalid private character culture");
              }
              personalCulture = JsonSerializer.SerializeToElement(new {
                cultureId = culture.GetProperty("cultureId"),
                allowed = culture.GetProperty("allowed")
              });
              refresh = true;
            }
            if (heroProgress) {
              var progress = Call(new { op = "heroProgress" });
              var details = progress.GetProperty("view");
              if (Str(progress, "type") != "heroProgress" || details.GetProperty("skills").ValueKind != JsonValueKind.Array) {
                throw new InvalidDataException("Invalid private hero development");
              }
              development = details.Clone();
              developmentEpoch = replica.StreamEpoch;
              // revision still equals projectionRevision here, so revision + 1 is the revision the
              // render below assigns; with revision 12, hero-progress.json and the next view.json
              // both carry 13.
              developmentRevision = revision + 1;
              WriteJson("hero-progress.json", new {
                cycle,
                streamEpoch = developmentEpoch,
                actorId = actor,
                revision = developmentRevision,
                heroAllocation = heroAllocation,
                view = development
              });
              refresh = true;
            }
            if (refresh) await Render(options.MaxJoinAge);
            // Marks the join complete: later sessions become reconnects, and the failure counter
            // resets.
            joinedActor = actor;
            recoveryAttempts = 0;
            // ready.json carries the revision of the last view written, together with the cycle
            // and stream epoch.
            WriteJson("ready.json", new {
              cycle,
              streamEpoch = replica.StreamEpoch,
              revision
            });
            WriteJoinTiming(started.ElapsedMilliseconds);
            measuringJoin = false;
            return;
          } catch (ProtocolFault fault) when (fault.Code == "join_busy" && busyWait.Elapsed < options.MaxJoinAge) {
            // Jittered backoff: for busy replies counted from zero, the upper bound is 100, 200,
            // 400, 800 and then 1000 ms. The delay is drawn from half that bound up to the bound
            // inclusive, for example 200 to 400 ms on the third reply.
            var bound = Math.Min(1000, 100 << Math.Min(busyReplies++, 4));
            await Task.Delay(Random.Shared.Next(bound / 2, bound + 1), gameLifetime.Token);
          } catch (ProtocolFault fault) when (fault.Code == "resync_required") {
            attempt++;
            await Task.Delay(100, gameLifetime.Token);
          }
        }
        // Reached once resync refusals have used every attempt; a join_busy after MaxJoinAge
        // escapes as ProtocolFault instead.
        throw new TimeoutException("World did not provide a stable snapshot");
      }

      // Sends a command that may be refused, resubscribing and trying again on resync_required up
      // to MaxSnapshotAttempts times. A supplied factory is invoked on every attempt, so a retried
      // request reflects the replica after resubscribing.
      async Task<JsonElement> IssueCommand(object command, Func<object>? currentRequest = null) {
        for (var attempt = 0; attempt < options.MaxSnapshotAttempts; attempt++) {
          try {
            return Call(currentRequest?.Invoke() ?? command, allowRefusal: true);
          } catch (ProtocolFault fault) when (fault.Code == "resync_required") {
            await Resubscribe();
          }
        }
        throw new TimeoutException("World did not accept the order on a stable stream");
      }

      // Reports a change when Through advanced or the world age became known for the first time,
      // so callers render and acknowledge only real progress.
      bool ApplyDelta(JsonElement change) {
        var oldThrough = replica.Through;
        var noWorldAge = !replica.WorldAgeMs.HasValue;
        replica.ApplyDelta(change);
        return replica.Through != oldThrough || noWorldAge && replica.WorldAgeMs.HasValue;
      }

      // fleetStatus is sent without allowRefusal, so a refusal throws; Load receives the reply,
      // the current settlement and the clock time, and its result decides whether a render
      // follows.
      bool RefreshFleet() =>
        fleet.Load(Call(new { op = "fleetStatus" }), replica.CurrentSettlementId, clock.ElapsedMilliseconds);

      // Fetches the town market and returns whether anything the renderer shows changed. Each item
      // needs a non-blank itemId, a unique itemId and modifier pair, and a non-negative price and
      // stock. House offers and sale bids are checked with their own rules, and any violation
      // throws.
      bool RefreshShop() {
        var response = Call(new { op = "townOffers" }, allowRefusal: true);
        if (!response.GetProperty("ok").GetBoolean()) {
          var code = Str(response, "code");
          if (code == "not_in_settlement") {
            // Being outside a settlement means the replica is out of date, so the refusal is
            // raised as resync_required for the caller's resubscribe.
            throw new ProtocolFault("resync_required");
          }
          throw new InvalidDataException("Market view refused: " + code);
        }
        var townId = Str(response, "townId");
        if (townId != replica.CurrentSettlementId || Str(response, "type") != "townOffers" ||
            !response.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) {
          throw new InvalidDataException("Market view differs from settlement");
        }
        // A null modifier is its own key, so an item with no modifier and the same item with a
        // modifier count as different entries.
        var seen = new HashSet<(string, string?)>();
        foreach (var item in items.EnumerateArray()) {
          var itemId = Str(item, "itemId");
          var modifier = item.GetProperty("modifierId").GetString();
          if (string.IsNullOrWhiteSpace(itemId) || !seen.Add((itemId, modifier)) ||
              item.GetProperty("unitPrice").GetInt32() < 0 || item.GetProperty("available").GetInt32() < 0) {
            throw new InvalidDataException("Invalid item in settlement market");
          }
        }
        // Without house-recruitment the offer is JSON null; with it, a non-null offer must be an
        // object for this town with an NPC and a troop, a positive price, and a non-empty list of
        // positive quantities.
        var houseRecruitment = capabilities.Contains("house-recruitment")
            ? response.GetProperty("houseRecruitment") : JsonSerializer.SerializeToElement<object?>(null);
        if (houseRecruitment.ValueKind != JsonValueKind.Null &&
            (houseRecruitment.ValueKind != JsonValueKind.Object ||
             Str(houseRecruitment, "townId") != townId ||
             string.IsNullOrWhiteSpace(Str(houseRecruitment, "npcId")) ||
             string.IsNullOrWhiteSpace(Str(houseRecruitment, "troopId")) ||
             houseRecruitment.GetProperty("unitPrice").GetInt32() <= 0 ||
             houseRecruitment.GetProperty("quantities").GetArrayLength() == 0 ||
             houseRecruitment.GetProperty("quantities").EnumerateArray()
               .Any(q => q.GetInt32() <= 0))) {
          throw new InvalidDataException("Invalid house recruit offer");
        }
        // Sale bids default to an empty array without town-sales; each bid needs an itemId, a
        // positive price and non-negative availability.
        var bids = capabilities.Contains("town-sales")
            ? response.GetProperty("saleOffers") : JsonSerializer.SerializeToElement(Array.Empty<object>());
        if (bids.ValueKind != JsonValueKind.Array || bids.EnumerateArray().Any(bid =>
            string.IsNullOrEmpty(Str(bid, "itemId")) || bid.GetProperty("unitPrice").GetInt32() <= 0 ||
            bid.GetProperty("available").GetInt32() < 0)) {
          throw new InvalidDataException("Invalid sale bid");
        }
        var gold = response.TryGetProperty("townGold", out var goldValue) && goldValue.ValueKind == JsonValueKind.Number
            ? goldValue.GetInt64() : (long?)null;
        var specialOfferChanged = false;
        // The special recruiter offer is fetched again only when it belongs to another town or the
        // market is for another town, for example right after entering a settlement or after
        // meetSpecialRecruiter cleared specialTown.
        if (capabilities.Contains("special-recruiters") && (specialTown != townId || shopTown != townId)) {
          var details = Call(new { op = "specialRecruitOffers" }).GetProperty("view");
          if (Str(details, "townId") != townId) throw new ProtocolFault("resync_required");
          var current = details.GetProperty("offer");
          specialOfferChanged = !JsonElement.DeepEquals(specialOffer, current);
          specialOffer = current.Clone();
          specialTown = townId;
        }
        // DeepEquals compares structure, so an identical reply returns false and saves a render;
        // the caches are then stored as clones and the next refresh falls due in five seconds.
        var changed = specialOfferChanged || townId != shopTown || !JsonElement.DeepEquals(items, shopItems) ||
            !JsonElement.DeepEquals(houseRecruitment, houseOffer) ||
            !JsonElement.DeepEquals(bids, saleOffers) || gold != townGold;
        saleOffers = bids.Clone();
        townGold = gold;
        houseOffer = houseRecruitment.Clone();
        shopTown = townId;
        shopItems = items.Clone();
        refreshShopAt = clock.ElapsedMilliseconds + 5000;
        return changed;
      }

      // Writes view.json from the replica and session caches under a new revision, then blocks
      // until the renderer confirms that revision in applied.json. The wait defaults to 15 seconds
      // and is MaxJoinAge during subscription; a timeout ends the session.
      async Task Render(TimeSpan? applyTimeout = null) {
        if (measuringJoin) {
          initialRenderCount++;
        }
        // Market data is dropped once the party is no longer in the settlement it was fetched for.
        if (replica.CurrentSettlementId != shopTown) {
          shopTown = null;
        }
        // Fixture mode places parties around the imported town: a replica tile X of 510 becomes
        // originX + 0.2, since tiles are offset by 500 and scaled by 0.02. Account mode passes
        // tiles through unchanged.
        var fields = town.GetProperty("fields");
        var originX = fields.GetProperty("x").GetSingle();
        var originY = fields.GetProperty("y").GetSingle();
        var parties = replica.Parties.Values.Select(p => new {
          id = PartyIdentity(p),
          actorId = p.ActorId,
          heroName = p.HeroName,
          shipHull = p.ShipHull,
          shipModel = p.ShipModel,
          x = steamAccount ? p.X : originX + (p.X - 500) * 0.02f,
          y = steamAccount ? p.Y : originY + (p.Y - 500) * 0.02f
        }).ToArray();
        // Two parties resolving to the same identity could not be told apart in the view, so
        // Render throws instead of writing it.
        if (parties.Select(p => p.id).Distinct().Count() != parties.Length) {
          throw new InvalidDataException("Duplicate party UUID");
        }
        var selfParty = replica.Parties[actor];
        // The nearby town is the closest town within one tile on each axis, ordered by squared
        // distance and then ordinal id. A town on the same tile (0) beats an adjacent one (1),
        // which beats a diagonal one (2); coordinates are widened to long before subtracting.
        var nearest = replica.Towns.Values.Select(t => new {
            t.Id,
            dx = Math.Abs((long)t.X - selfParty.X),
            dy = Math.Abs((long)t.Y - selfParty.Y)
          })
          .Where(t => t.dx <= 1 && t.dy <= 1)
          .OrderBy(t => t.dx * t.dx + t.dy * t.dy)
          .ThenBy(t => t.Id, StringComparer.Ordinal)
          .FirstOrDefault()?.Id;
        // The session revision and the shared projectionRevision advance together, so revisions
        // keep rising across resubscribes and sessions.
        revision = ++projectionRevision;
        // Inventory is resent when bag references are off, after a stream change, or when the
        // replica holds a different ItemStacks object than last rendered; renderedBag is typed
        // object, so the comparison is by reference. Otherwise itemStacks is null, and
        // inventoryRevision names the revision that last carried it.
        var bagChanged = !bagReferences || bagEpoch != replica.StreamEpoch || renderedBag != replica.ItemStacks;
        if (bagChanged) {
          bagRevision = revision;
          bagEpoch = replica.StreamEpoch;
          renderedBag = replica.ItemStacks;
        }
        WriteJson("view.json", new {
          cycle,
          revision,
          difficulty,
          streamEpoch = replica.StreamEpoch,
          worldAgeMs = replica.WorldAgeMs,
          bindingMode = steamAccount ? "account" : "fixture",
          banditAvailable = (fieldChannel?.Enabled ?? false) && capabilities.Contains("bandit-encounters"),
          marketAvailable = capabilities.Contains("player-market"),
          dedicatedFieldAvailable = fieldChannel?.Enabled ?? false,
          siegeAvailable = (fieldChannel?.Enabled ?? false) && capabilities.Contains("dedicated-siege"),
          fleet = fleet.Town == replica.CurrentSettlementId ? fleet.View : (JsonElement?)null,
          adminAvailable = capabilities.Contains("world-administration"),
          canChooseHeroName = heroNames && selfParty.HeroName == null,
          heroCulture = personalCulture,
          heroProgressRevision = developmentEpoch == replica.StreamEpoch ? developmentRevision : (long?)null,
          self = PartyIdentity(replica.Parties[actor]),
          heroId = steamAccount ? actor : actor == "00000000-0000-0000-0000-000000000011" ? Str(hero, "id") : "fixture-hero-b",
          shopItems = replica.CurrentSettlementId is not null && replica.CurrentSettlementId == shopTown ? shopItems : (JsonElement?)null,
          saleOffers = replica.CurrentSettlementId is not null && replica.CurrentSettlementId == shopTown ? saleOffers : (JsonElement?)null,
          townGold = replica.CurrentSettlementId is not null && replica.CurrentSettlementId == shopTown ? townGold : (long?)null,
          houseRecruitment = replica.CurrentSettlementId is not null && replica.CurrentSettlementId == shopTown ? houseOffer : (JsonElement?)null,
          specialOffer = replica.CurrentSettlementId is not null && replica.CurrentSettlementId == specialTown ? specialOffer : (JsonElement?)null,
          nearbyTownId = nearest,
          gold = replica.Gold,
          currentSettlementId = replica.CurrentSettlementId,
          through = replica.AppliedSeq,
          weddingEnabled = weddingEnabled,
          wedding = wedding,
          ownEncounter = replica.OwnEncounter is { } ownEncounter ? new {
            encounterId = ownEncounter.EncounterId,
            attackerActorId = ownEncounter.AttackerActorId,
            defenderActorId = ownEncounter.DefenderActorId,
            attackerPartyId = ownEncounter.AttackerPartyId,
            defenderPartyId = ownEncounter.DefenderPartyId,
            phase = ownEncounter.Phase,
            winnerPartyId = ownEncounter.WinnerPartyId
          } : null,
          ownTroops = replica.OwnTroops.Values.Select(t => new { troopId = t.TroopId, quantity = t.Quantity }).ToArray(),
          recruitOffers = replica.RecruitOffers.Values.Select(o => new {
            townId = o.TownId,
            troopId = o.TroopId,
            unitPrice = o.UnitPrice,
            available = o.Available
          }).ToArray(),
          inventoryRevision = bagReferences ? bagRevision : (long?)null,
          itemStacks = bagChanged ? replica.ItemStacks.Values.Select(s => new { itemId = s.ItemId, modifierId = s.ModifierId, quantity = s.Quantity }).ToArray() : null,
          townVisible = replica.Towns.ContainsKey(steamAccount ? Str(town, "nativeId") : "lab_town"),
          nativeNpcRevision = npcs.Initialized ? nativeNpcFileRevision : (long?)null,
          townKey = Str(town, "nativeId"),
          parties
        });
        // Self-test has no renderer, so the bridge acknowledges its own view.
        if (selftest) {
          WriteJson("applied.json", new {
            cycle,
            streamEpoch = replica.StreamEpoch,
            revision
          });
        }
        // The acknowledgement must repeat this cycle, stream epoch and revision; an older
        // applied.json is ignored and read again until the matching one appears.
        await WaitFor("applied.json", response => Str(response, "cycle") == cycle &&
            Str(response, "streamEpoch") == replica.StreamEpoch &&
            response.GetProperty("revision").GetInt64() == revision,
            applyTimeout ?? TimeSpan.FromSeconds(15), gameLifetime.Token);
      }

      // Gets an authenticated reply through the local game. It opens a named pipe, announces the
      // pipe name in steam-request.json, and reads the account ID. It then relays the server's
      // challenge over the pipe and polls steamFinish until the server accepts the proof. The
      // whole exchange shares a 55 second timeout linked to game exit.
      async Task<JsonElement> RequestSteamProof() {
        var pipeId = Guid.NewGuid().ToString("N");
        // CurrentUserOnly limits clients to the same user, the single instance allows one
        // connection, and the random name is published only through steam-request.json.
        using var pipe = new NamedPipeServerStream(
          "Zalvono.World.Steam." + pipeId,
          PipeDirection.InOut,
          1,
          PipeTransmissionMode.Byte,
          PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        WriteJson("steam-request.json", new {
          cycle,
          claim = pipeId
        });
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
          gameLifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(55));
        await pipe.WaitForConnectionAsync(timeout.Token);
        // The game sends exactly eight bytes: the account ID as a little-endian 64-bit integer.
        var identity = new byte[8];
        await pipe.ReadExactlyAsync(identity, timeout.Token);
        var accountValue = BinaryPrimitives.ReadUInt64LittleEndian(identity);
        JsonElement challenge;
        // steamBegin is retried every 250 ms while the server answers steam_unavailable, and any
        // other refusal ends the session; the loop also stops when the cycle closes.
        do {
          timeout.Token.ThrowIfCancellationRequested();
          challenge = Call(new {
            op = "steamBegin",
            steamId = accountValue.ToString(System.Globalization.CultureInfo.InvariantCulture)
          }, allowRefusal: true);
          if (challenge.GetProperty("ok").GetBoolean()) {
            break;
          }
          if (Str(challenge, "code") != "steam_unavailable") {
            throw new InvalidOperationException("Steam challenge refused");
          }
          await Task.Delay(250, timeout.Token);
        } while (!ClosedCycle());
        // The challenge must be of type steamChallenge with virtualPort 17 and a decimal
        // serverSteamId without sign or spaces, as NumberStyles.None requires.
        if (Str(challenge, "type") != "steamChallenge" ||
            challenge.GetProperty("virtualPort").GetInt32() != 17 ||
            !ulong.TryParse(Str(challenge, "serverSteamId"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var serverValue)) {
          throw new InvalidDataException("Invalid Steam challenge");
        }
        var nonce = Convert.FromBase64String(Str(challenge, "nonce"));
        // The nonce must decode to 32 bytes, and the server ID's top eight bits must equal 1 and
        // the next four bits 4.
        if (nonce.Length != 32 ||
            serverValue >> 56 != 1 || (serverValue >> 52 & 15) != 4) {
          throw new InvalidDataException("Invalid proof server");
        }
        // The 40-byte request sent to the game is the 8-byte little-endian server ID followed by
        // the 32-byte nonce.
        var proofRequest = new byte[40];
        BinaryPrimitives.WriteUInt64LittleEndian(proofRequest, serverValue);
        nonce.CopyTo(proofRequest, 8);
        await pipe.WriteAsync(proofRequest, timeout.Token);
        await pipe.FlushAsync(timeout.Token);
        // steamFinish is polled every 150 ms with proof_pending treated as a wait; any other
        // refusal throws from Call, and a closed cycle ends the wait with
        // OperationCanceledException.
        while (!ClosedCycle()) {
          timeout.Token.ThrowIfCancellationRequested();
          var response = Call(new { op = "steamFinish" }, allowPending: true);
          if (response.GetProperty("ok").GetBoolean()) {
            return response;
          }
          await Task.Delay(150, timeout.Token);
        }
        throw new OperationCanceledException("Map closed during proof");
      }

      // Sends one request and synchronously reads its reply. A frame is a four-byte big-endian
      // length followed by UTF-8 JSON, so a 100-byte reply arrives as 00 00 00 64 and then the
      // payload. Requests and replies strictly alternate, so calls must not overlap on the stream.
      JsonElement Call(object request, bool allowPending = false, bool allowRefusal = false) {
        var utf8 = JsonSerializer.SerializeToUtf8Bytes(request);
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, utf8.Length);
        byte[] payload;
        try {
          stream.Write(header);
          stream.Write(utf8);
          tx += 4 + utf8.Length;
          stream.ReadExactly(header);
          var length = BinaryPrimitives.ReadInt32BigEndian(header);
          // Reply lengths outside 2 to 1,048,576 bytes are rejected before allocating, so a bad
          // header cannot demand a huge buffer.
          if (length is < 2 or > 1_048_576) {
            throw new InvalidDataException("Unexpected frame length");
          }
          payload = new byte[length];
          stream.ReadExactly(payload);
          rx += 4 + length;
        } catch (IOException exception) {
          throw new WorldLinkLost(exception);
        }
        using var response = JsonDocument.Parse(payload);
        var value = response.RootElement;
        // resync_required and join_busy always become ProtocolFault, whatever the flags, so
        // callers can recover. Other refusals are returned only when allowRefusal is set, or for
        // proof_pending when allowPending is set; otherwise they throw.
        if (!value.GetProperty("ok").GetBoolean()) {
          var code = Str(value, "code");
          if (code is "resync_required" or "join_busy") {
            throw new ProtocolFault(code);
          }
          if (!allowRefusal && (!allowPending || code != "proof_pending")) {
            throw new InvalidOperationException("Server refused " + code);
          }
        }
        // The reply is cloned because the parsed document is disposed when Call returns.
        return value.Clone();
      }
    }
  }

  /// <summary>
  /// Maps an admin gameplay action to an adminGameplay request carrying only the fields that action
  /// needs; targetActorId values must be GUIDs, and unknown actions throw.
  /// </summary>
  internal static object AdministrationCommand(JsonElement order, Guid commandId) {
    var action = Str(order, "action");
    return action switch {
      "setPersonalMode" => new { op = "adminGameplay", commandId, action,
        enabled = order.GetProperty("enabled").GetBoolean() },
      "teleportTo" or "bring" => new { op = "adminGameplay", commandId, action,
        targetActorId = order.GetProperty("targetActorId").GetGuid() },
      "personalGold" => new { op = "adminGameplay", commandId, action,
        quantity = order.GetProperty("quantity").GetInt32() },
      "personalItem" => new { op = "adminGameplay", commandId, action,
        itemId = Str(order, "itemId"), quantity = order.GetProperty("quantity").GetInt32() },
      "grantGold" => new { op = "adminGameplay", commandId, action,
        targetActorId = order.GetProperty("targetActorId").GetGuid(), quantity = order.GetProperty("quantity").GetInt32() },
      "grantItem" => new { op = "adminGameplay", commandId, action,
        targetActorId = order.GetProperty("targetActorId").GetGuid(), itemId = Str(order, "itemId"),
        quantity = order.GetProperty("quantity").GetInt32() },
      _ => throw new InvalidDataException("Unknown administration action")
    };
  }

  /// <summary>
  /// Reads a string property by case-insensitive name, taking the first match in document order. An
  /// absent property or a JSON null throws InvalidDataException naming the key, and a non-string
  /// value makes GetString throw InvalidOperationException.
  /// </summary>
  internal static string Str(JsonElement item, string key) {
    foreach (var property in item.EnumerateObject()) {
      if (property.Name.Equals(key, StringComparison.OrdinalIgnoreCase)) {
        return property.Value.GetString() ??
            throw new InvalidDataException(key);
      }
    }
    throw new InvalidDataException(key);
  }
}
