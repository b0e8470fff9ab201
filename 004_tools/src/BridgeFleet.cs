using System.Text.Json;

/// <summary>The fleet of the own party as the game shows it: the shipyard of the current port,
/// the own ships and the harbours, refreshed from fleetStatus.</summary>
internal sealed class BridgeFleet {
  internal string? Town { get; private set; }
  internal JsonElement? View { get; private set; }
  internal long RefreshAfter { get; private set; }

  /// <summary>The world request for a fleet order of the game, with only the fields the server takes.</summary>
  internal static object Command(string op, Guid commandId, JsonElement action) => op switch {
    "buyShip" when action.TryGetProperty("offerId", out var offer) && offer.ValueKind == JsonValueKind.String
      => new { op, commandId, portId = Program.Str(action, "portId"), hullId = Program.Str(action, "hullId"),
               acceptedPrice = action.GetProperty("acceptedPrice").GetInt32(), offerId = offer.GetString() },
    "buyShip"
      => new { op, commandId, portId = Program.Str(action, "portId"), hullId = Program.Str(action, "hullId"),
               acceptedPrice = action.GetProperty("acceptedPrice").GetInt32() },
    "loadShip" or "unloadShip"
      => new { op, commandId, shipId = action.GetProperty("shipId").GetGuid(), itemId = Program.Str(action, "itemId"),
               quantity = action.GetProperty("quantity").GetInt32() },
    "dockShip"
      => new { op, commandId, shipId = action.GetProperty("shipId").GetGuid(), portId = Program.Str(action, "portId") },
    _ => new { op, commandId, shipId = action.GetProperty("shipId").GetGuid() }
  };

  /// <summary>Takes a fleetStatus reply; returns whether the game's view changed.</summary>
  internal bool Load(JsonElement response, string? town, long nowMs) {
    var status = response.GetProperty("ship");
    JsonElement? Part(string name) => status.TryGetProperty(name, out var value) ? value : null;
    // Only these three parts form the view. A part missing from the reply serializes as JSON null,
    // so the view always carries all three keys.
    var view = JsonSerializer.SerializeToElement(new {
      shipyard = Part("shipyard"),
      ships = Part("ships"),
      harbours = Part("harbours")
    });
    // The first load always counts as a change, and so does a town switch even when the view is
    // identical.
    var changed = town != Town || View is not { } before || !JsonElement.DeepEquals(before, view);
    Town = town;
    View = view;
    // The next refresh is due five seconds on, so nowMs 12000 gives 17000.
    RefreshAfter = nowMs + 5000;
    return changed;
  }
}
