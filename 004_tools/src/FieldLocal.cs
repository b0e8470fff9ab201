/*
 * Reads a 32-byte secret from an environment variable and uses it to authenticate a named-pipe
 * exchange, acting as the client. The pipe name comes from the secret's SHA-256 hash. Receive
 * sends a random challenge and returns the server's payload only when its MAC checks out. Sign
 * puts a role byte in front of every MAC input, so the three messages over the same challenge
 * produce different MACs. Callers get an instance from FromEnvironment, call Receive, then Dispose
 * to zero the key.
 */
using System.IO.Pipes;
using System.Security.Cryptography;

namespace Zalvono.Field;

/// <summary>Local pipe channel authenticated by a shared 32-byte secret. Both peers prove
/// knowledge of the secret with HMAC-SHA256 over a fresh challenge; the secret is wiped on
/// dispose.</summary>
internal sealed class FieldLocal : IDisposable
{
    private readonly byte[] key;
    private FieldLocal(byte[] key)
    {
        this.key = key;
        // The name is the prefix plus the 64 uppercase hex digits BitConverter gives for the hash
        // once its dashes are removed.
        PipeName = "wrp-field-join-"
            + BitConverter.ToString(SHA256.HashData(key)).Replace("-", "");
    }
    internal static FieldLocal? FromEnvironment()
    {
        var hex = Environment.GetEnvironmentVariable("WRP_NATIVE_FIELD_CHANNEL");
        // Only exactly 64 lowercase hex digits are accepted; anything else returns null rather
        // than throwing.
        if (hex is null || hex.Length != 64 || hex.Any(c =>
            c is not (>= '0' and <= '9' or >= 'a' and <= 'f'))) return null;
        var bytes = new byte[32];
        // Each pair of hex digits becomes one byte, e.g. "0a" at index 0 gives bytes[0] = 10.
        for (var i = 0; i < 32; i++) bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
        return new FieldLocal(bytes);
    }
    internal readonly string PipeName;
    internal byte[] Sign(byte role, byte[] challenge, byte[] payload)
    {
        using var mac = new HMACSHA256(key);
        // The MAC input is the role byte, then the challenge, then the payload, so role 1 with a
        // 32-byte challenge and empty payload covers 33 bytes.
        return mac.ComputeHash([role, .. challenge, .. payload]);
    }
    /// <summary>Connect to the local pipe, send a fresh challenge signed with role 1, read the
    /// length-prefixed payload and check its role 2 signature, then confirm with role 3.</summary>
    internal byte[] Receive(CancellationToken cancel)
    {
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous);
        // Disposing the pipe on cancellation makes a blocked Connect, Read or Write fail, which
        // ends Receive with an exception.
        using var stop = cancel.Register(() => pipe.Dispose());
        pipe.Connect(1800);
        var challenge = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(challenge);
        pipe.Write(challenge); pipe.Write(Sign(1, challenge, []));
        byte[] Packet(int size)
        {
            var bytes = new byte[size];
            // Loops because one Read may return fewer bytes than asked; a zero return means the
            // other end closed, which throws.
            for (var read = 0; read < size; )
            {
                var count = pipe.Read(bytes, read, size - read);
                if (count <= 0) throw new EndOfStreamException();
                read += count;
            }
            return bytes;
        }
        pipe.Flush();
        var prefix = Packet(4);
        // The length is big-endian, e.g. 00 00 01 00 gives 256; anything outside 1 to 1024 is
        // rejected before the buffer is allocated.
        var length = prefix[0] << 24 | prefix[1] << 16 | prefix[2] << 8 | prefix[3];
        if (length <= 0 || length > 1024) throw new InvalidDataException("Invalid field admission length");
        var payload = Packet(length);
        try
        {
            if (!Matches(Packet(32), Sign(2, challenge, payload)))
                throw new InvalidDataException("Unknown local authority");
            var confirm = Sign(3, challenge, payload);
            pipe.Write(confirm); pipe.Flush();
            return payload;
        } catch { Array.Clear(payload); throw; }
    }
    internal static bool Matches(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        var flags = 0;
        // OR-ing every XOR visits all bytes wherever they differ; flags stays 0 only if each pair
        // is equal.
        for (var i = 0; i < a.Length; i++) flags |= a[i] ^ b[i];
        return flags == 0;
    }
    /// <summary>
    /// Zeroes the key array in place; PipeName keeps its value.
    /// </summary>
    public void Dispose() => Array.Clear(key);
}
