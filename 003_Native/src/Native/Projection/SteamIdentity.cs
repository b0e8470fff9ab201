using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Steamworks;

namespace Zalvono.LabMap;

/// <summary>
/// Proves the local Steam account to the world server for the bridge: on steam-request.json of
/// this game's cycle it connects to the bridge's pipe, writes the local SteamID64, reads the
/// server's Steam ID and the 32-byte nonce, and sends the nonce to that server over Steam
/// (virtual port 17), which vouches for the sender.
/// </summary>
internal sealed class SteamIdentity : IDisposable
{
    private const int ProofPort = 17;
    private readonly string folder;
    private string answered;
    private Task proving;

    internal SteamIdentity(string folder) => this.folder = folder;

    /// <summary>
    /// Runs at most one proof at a time. Each claim is answered once, unless the previous attempt
    /// faulted.
    /// </summary>
    internal void Tick(string cycle)
    {
        if (proving is { IsCompleted: false }) return;
        // A faulted proof forgets its claim, so the same request file is tried again.
        if (proving?.Exception != null) answered = null;
        var path = Path.Combine(folder, "steam-request.json");
        if (!File.Exists(path)) return;
        JObject request;
        try { request = JObject.Parse(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or Newtonsoft.Json.JsonException) { return; }
        var claim = (string)request["claim"];
        // Requests from another game cycle, and claims already answered, are ignored.
        if ((string)request["cycle"] != cycle || claim == null || claim == answered) return;
        answered = claim;
        var local = SteamUser.GetSteamID().m_SteamID;
        proving = Task.Run(() => Prove(claim, local));
    }

    private static void Prove(string claim, ulong local)
    {
        using var pipe = new NamedPipeClientStream(".", "Zalvono.World.Steam." + claim, PipeDirection.InOut);
        // Connect throws after 5000 ms, which faults proving and allows a retry.
        pipe.Connect(5000);
        var identity = new byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(identity, local);
        pipe.Write(identity);
        pipe.Flush();
        // Reply layout: 8 bytes of little-endian server SteamID, then the 32-byte nonce.
        var challenge = new byte[40];
        pipe.ReadExactly(challenge);
        var server = new SteamNetworkingIdentity();
        server.SetSteamID(new CSteamID(BinaryPrimitives.ReadUInt64LittleEndian(challenge)));
        // The range copies the nonce into a new array. Pinning keeps its address fixed while Steam
        // reads it.
        var nonce = GCHandle.Alloc(challenge[8..], GCHandleType.Pinned);
        try
        {
            var sent = SteamNetworkingMessages.SendMessageToUser(ref server, nonce.AddrOfPinnedObject(), 32, 8, ProofPort);
            if (sent != EResult.k_EResultOK) throw new IOException("Steam did not send the proof: " + sent);
        }
        finally { nonce.Free(); }
    }

    /// <summary>
    /// Only forgets the answered claim. A proof already running is not stopped.
    /// </summary>
    public void Dispose() => answered = null;
}
