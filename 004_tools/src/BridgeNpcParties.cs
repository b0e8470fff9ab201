using System.Text.Json;

/// <summary>The native NPC parties around the own party, kept from the npcParties packets
/// (a reset, then upserts and removals) for npc-view.json.</summary>
internal sealed class BridgeNpcParties {
  private readonly SortedDictionary<string, JsonElement> rows = new(StringComparer.Ordinal);
  internal long Through { get; private set; }
  internal bool Initialized { get; private set; }
  internal IReadOnlyCollection<JsonElement> Rows => rows.Values;

  /// <summary>Applies one packet of the given stream; returns whether the rows or their revision changed.</summary>
  internal bool Apply(JsonElement response, string streamEpoch) {
    if (Program.Str(response, "streamEpoch") != streamEpoch) {
      throw new InvalidDataException("NPC parties from another stream");
    }
    var through = response.GetProperty("through").GetInt64();
    // A packet repeating the applied revision is ignored, but only after a first packet has been
    // taken.
    if (Initialized && through == Through) {
      return false;
    }
    if (response.GetProperty("reset").GetBoolean()) {
      rows.Clear();
    }
    foreach (var party in response.GetProperty("parties").EnumerateArray()) {
      // Cloning lets the row outlive the reply's document.
      rows[Program.Str(party, "key")] = party.Clone();
    }
    // Removals run after upserts, so a key both sent and removed in one packet ends up absent.
    foreach (var key in response.GetProperty("removed").EnumerateArray()) {
      rows.Remove(key.GetString()!);
    }
    Through = through;
    Initialized = true;
    return true;
  }
}
