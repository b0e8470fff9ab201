/*
 * Hands the game process a JSON grant over a named pipe once the client proves the shared key.
 * Offer stores the latest grant and its encounter id under gate and starts one background Serve
 * loop. Serve takes one client at a time: it reads a 32-byte challenge and a 32-byte proof and
 * refuses challenges seen before. It then writes a 4-byte length, the grant and a signature, and
 * records the field as delivered when the client's confirmation matches. NeedsOffer reads that
 * delivered id, and Dispose stops the loop and waits for it before releasing the channel.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Zalvono.Field;

/// <summary>The server end of FieldLocal's pipe: hands the game process the private field grant
/// once both ends proved the shared key (WRP_NATIVE_FIELD_CHANNEL); a challenge is answered once.</summary>
internal sealed class LocalFieldDelivery : IDisposable {
  private readonly FieldLocal? channel = FieldLocal.FromEnvironment();
  private readonly Process? game;
  private readonly CancellationTokenSource stop;
  private readonly object gate = new();
  /// <summary>
  /// Static, so a challenge accepted by one instance is refused by every other instance in this
  /// process.
  /// </summary>
  private static readonly HashSet<string> answered = new();
  private byte[]? payload;
  private Guid? offered;
  private Guid? delivered;
  private Task? serving;

  internal LocalFieldDelivery(int processId, CancellationToken cancel) {
    stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
    try {
      game = Process.GetProcessById(processId);
    } catch (ArgumentException) {
      game = null;
    }
  }

  /// <summary>
  /// Needs a channel and a game process that was found and has not exited; a process id that is not
  /// found leaves game null.
  /// </summary>
  internal bool Enabled => channel is not null && game is { HasExited: false };

  /// <summary>True while the given field has not been delivered to the game yet.</summary>
  internal bool NeedsOffer(Guid? field) {
    lock (gate) {
      return Enabled && field.HasValue && field != delivered;
    }
  }

  /// <summary>Serves this grant (the server's PrivateFieldJoin) to the next proven pipe client.</summary>
  internal void Offer(JsonElement grant) {
    var bytes = JsonSerializer.SerializeToUtf8Bytes(grant);
    if (bytes.Length is < 1 or > 1024) {
      throw new InvalidDataException("Invalid field admission length");
    }
    lock (gate) {
      payload = bytes;
      offered = grant.GetProperty("encounterId").GetGuid();
      // ??= starts Serve only once; later offers only replace payload and offered, which the
      // running loop reads at its next client.
      serving ??= Task.Run(Serve);
    }
  }

  private async Task Serve() {
    while (!stop.IsCancellationRequested && channel is not null) {
      try {
        await using var pipe = new NamedPipeServerStream(channel.PipeName, PipeDirection.InOut, 1,
          PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync(stop.Token);
        var challenge = new byte[32];
        var proof = new byte[32];
        await pipe.ReadExactlyAsync(challenge, stop.Token);
        await pipe.ReadExactlyAsync(proof, stop.Token);
        // A wrong proof or a repeated challenge ends the connection without a reply; the pipe is
        // disposed and the loop waits for the next client.
        if (!FieldLocal.Matches(proof, channel.Sign(1, challenge, []))) {
          continue;
        }
        lock (answered) {
          if (!answered.Add(Convert.ToHexString(challenge))) {
            continue;
          }
        }
        byte[]? grant;
        Guid? field;
        lock (gate) {
          (grant, field) = (payload, offered);
        }
        if (grant is null) {
          continue;
        }
        // Big-endian length: a 300-byte grant gives 00 00 01 2C.
        var length = new byte[] { (byte)(grant.Length >> 24), (byte)(grant.Length >> 16), (byte)(grant.Length >> 8), (byte)grant.Length };
        await pipe.WriteAsync(length, stop.Token);
        await pipe.WriteAsync(grant, stop.Token);
        await pipe.WriteAsync(channel.Sign(2, challenge, grant), stop.Token);
        await pipe.FlushAsync(stop.Token);
        var confirm = new byte[32];
        await pipe.ReadExactlyAsync(confirm, stop.Token);
        if (FieldLocal.Matches(confirm, channel.Sign(3, challenge, grant))) {
          lock (gate) {
            delivered = field;
            // The payload is cleared only if no newer grant replaced it during the exchange, so
            // that newer grant is still served to the next client.
            if (offered == field) {
              payload = null;
            }
          }
        }
      } catch (OperationCanceledException) {
        // Cancellation ends the loop, while an IOException from a broken client only starts a new
        // wait.
        return;
      } catch (IOException) {
      }
    }
  }

  public void Dispose() {
    stop.Cancel();
    Task? running;
    lock (gate) {
      payload = null;
      running = serving;
    }
    // Waits for Serve to end before the channel and token source are disposed, since Serve still
    // uses both.
    running?.Wait();
    channel?.Dispose();
    stop.Dispose();
    game?.Dispose();
  }
}
