// Stand-in for Steamworks.NET and the Steam client (neither can be had here): only the members the
// project calls. Steam is a local folder named by the setting STEAMWORKS_STANDIN_FOLDER:
//   published/<publishedFileId>/                      the Workshop's published items
//   steamapps/workshop/content/<appId>/<publishedFileId>/  the install folders
// DownloadItem really copies a published item into its install folder and posts DownloadItemResult_t
// on RunCallbacks. The licence check answers "not subscribed"; only a test's own call may grant it.
// The logged-in account is the SteamID64 in the file user; a message to another account is delivered as a file
//   messages/<to SteamID64>/<virtual port>/<from SteamID64>-<n>.bin   which the receiver reads.
namespace Steamworks;

public struct AppId_t(uint value)
{
    public uint m_AppId = value;
}

public struct CSteamID(ulong value)
{
    public ulong m_SteamID = value;
}

public struct SteamNetworkingIdentity
{
    public ulong SteamID64 { get; private set; }
    public void SetSteamID(CSteamID steamID) => SteamID64 = steamID.m_SteamID;
}

public static class SteamUser
{
    public static CSteamID GetSteamID() => new(ulong.Parse(File.ReadAllText(Path.Combine(SteamAPI.RunningFolder, "user")).Trim()));
}

public static class SteamNetworkingMessages
{
    static long sent;

    /// <summary>Delivers the bytes to the account's message folder for that virtual port.</summary>
    public static EResult SendMessageToUser(ref SteamNetworkingIdentity identityRemote, IntPtr pubData, uint cubData, int nSendFlags, int nRemoteChannel)
    {
        // nSendFlags is ignored and OK is returned whenever the file is written, whereas Steam
        // uses the flags to choose reliable or unreliable delivery and other send options.
        var bytes = new byte[cubData];
        System.Runtime.InteropServices.Marshal.Copy(pubData, bytes, 0, (int)cubData);
        var box = Path.Combine(SteamAPI.RunningFolder, "messages", identityRemote.SteamID64.ToString(), nRemoteChannel.ToString());
        Directory.CreateDirectory(box);
        var name = $"{SteamUser.GetSteamID().m_SteamID}-{Interlocked.Increment(ref sent)}";
        File.WriteAllBytes(Path.Combine(box, name + ".tmp"), bytes);
        File.Move(Path.Combine(box, name + ".tmp"), Path.Combine(box, name + ".bin"));
        return EResult.k_EResultOK;
    }
}

public struct PublishedFileId_t(ulong value) : IEquatable<PublishedFileId_t>
{
    public ulong m_PublishedFileId = value;
    public readonly bool Equals(PublishedFileId_t other) => m_PublishedFileId == other.m_PublishedFileId;
    public override readonly bool Equals(object? other) => other is PublishedFileId_t id && Equals(id);
    public override readonly int GetHashCode() => m_PublishedFileId.GetHashCode();
    public static bool operator ==(PublishedFileId_t a, PublishedFileId_t b) => a.Equals(b);
    public static bool operator !=(PublishedFileId_t a, PublishedFileId_t b) => !a.Equals(b);
}

[Flags]
public enum EItemState
{
    k_EItemStateNone = 0,
    k_EItemStateSubscribed = 1,
    k_EItemStateInstalled = 4,
    k_EItemStateNeedsUpdate = 8,
    k_EItemStateDownloading = 16,
    k_EItemStateDownloadPending = 32
}

public enum EResult
{
    k_EResultNone = 0,
    k_EResultOK = 1,
    /// <summary>
    /// In Steam's own list, 2 is k_EResultFail; this stub gives that number to the I/O failure
    /// result.
    /// </summary>
    k_EResultIOFailure = 2
}

public struct DownloadItemResult_t
{
    public AppId_t m_unAppID;
    public PublishedFileId_t m_nPublishedFileId;
    public EResult m_eResult;
}

interface IPostedResult
{
    void Invoke(object result);
}

public sealed class Callback<T> : IDisposable, IPostedResult
{
    readonly Action<T> handler;
    Callback(Action<T> handler) => this.handler = handler;

    public static Callback<T> Create(Action<T> handler)
    {
        var callback = new Callback<T>(handler);
        lock (SteamAPI.Gate) SteamAPI.Handlers.Add(callback);
        return callback;
    }

    void IPostedResult.Invoke(object result)
    {
        if (result is T value) handler(value);
    }

    public void Dispose()
    {
        lock (SteamAPI.Gate) SteamAPI.Handlers.Remove(this);
    }
}

public static class SteamAPI
{
    internal static readonly object Gate = new();
    internal static readonly List<IPostedResult> Handlers = [];
    internal static readonly Queue<object> Posted = new();
    internal static string? Folder;
    internal static uint AppId;

    /// <summary>Steam runs when its folder exists; the app is the one named by SteamAppId.</summary>
    public static bool Init()
    {
        var folder = Environment.GetEnvironmentVariable("STEAMWORKS_STANDIN_FOLDER");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return false;
        Folder = folder;
        AppId = uint.TryParse(Environment.GetEnvironmentVariable("SteamAppId"), out var app) ? app : 0;
        return true;
    }

    public static void Shutdown()
    {
        lock (Gate) Posted.Clear();
        Folder = null;
    }

    public static void RunCallbacks()
    {
        while (true)
        {
            object result;
            IPostedResult[] handlers;
            lock (Gate)
            {
                if (!Posted.TryDequeue(out result!)) return;
                handlers = [.. Handlers];
            }
            foreach (var handler in handlers) handler.Invoke(result);
        }
    }

    internal static string RunningFolder => Folder ?? throw new InvalidOperationException("SteamAPI.Init was not called");
}

public static class SteamUtils
{
    public static AppId_t GetAppID() => new(SteamAPI.AppId);
}

public static class SteamApps
{
    /// <summary>Set only by a test's own call (reflection): the stand-in owns no licence.</summary>
    internal static bool Subscribed;

    public static bool BIsSubscribedApp(AppId_t appId) => Subscribed && appId.m_AppId == SteamAPI.AppId;
}

public static class SteamUGC
{
    static readonly Dictionary<ulong, (ulong Done, ulong Total)> downloads = [];

    static string Published(PublishedFileId_t id) => Path.Combine(SteamAPI.RunningFolder, "published", id.m_PublishedFileId.ToString());
    static string Installed(PublishedFileId_t id) => Path.Combine(SteamAPI.RunningFolder, "steamapps", "workshop", "content",
        SteamAPI.AppId.ToString(), id.m_PublishedFileId.ToString());

    static FileInfo[] Files(string folder) => Directory.Exists(folder)
        ? new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories) : [];

    static uint Stamp(string folder) => Files(folder) is { Length: > 0 } files
        ? (uint)new DateTimeOffset(files.Max(f => f.LastWriteTimeUtc)).ToUnixTimeSeconds() : 0;

    public static uint GetItemState(PublishedFileId_t id)
    {
        // Any item with a published folder counts as subscribed here, and DownloadPending is never
        // set; Steam sets the subscribed flag only for items the user has subscribed to.
        var state = Directory.Exists(Published(id)) ? EItemState.k_EItemStateSubscribed : EItemState.k_EItemStateNone;
        lock (SteamAPI.Gate)
            if (downloads.TryGetValue(id.m_PublishedFileId, out var progress) && progress.Done < progress.Total)
                state |= EItemState.k_EItemStateDownloading;
        if (Files(Installed(id)).Length > 0)
        {
            state |= EItemState.k_EItemStateInstalled;
            if (Stamp(Published(id)) > Stamp(Installed(id))) state |= EItemState.k_EItemStateNeedsUpdate;
        }
        return (uint)state;
    }

    public static bool GetItemInstallInfo(PublishedFileId_t id, out ulong sizeOnDisk, out string folder, uint folderSize, out uint timeStamp)
    {
        var files = Files(Installed(id));
        folder = files.Length > 0 ? Installed(id) : "";
        sizeOnDisk = (ulong)files.Sum(f => f.Length);
        timeStamp = Stamp(Installed(id));
        return files.Length > 0 && folder.Length < folderSize;
    }

    public static bool GetItemDownloadInfo(PublishedFileId_t id, out ulong bytesDownloaded, out ulong bytesTotal)
    {
        lock (SteamAPI.Gate)
        {
            var known = downloads.TryGetValue(id.m_PublishedFileId, out var progress);
            (bytesDownloaded, bytesTotal) = progress;
            return known;
        }
    }

    /// <summary>Copies the published item into its install folder in the background.</summary>
    public static bool DownloadItem(PublishedFileId_t id, bool highPriority)
    {
        // highPriority is ignored in this stub, while in Steam it starts this download at once and
        // suspends others.
        var source = Published(id);
        var target = Installed(id);
        if (!Directory.Exists(source)) return false;
        var files = Files(source);
        lock (SteamAPI.Gate) downloads[id.m_PublishedFileId] = (0, (ulong)files.Sum(f => f.Length));
        var app = new AppId_t(SteamAPI.AppId);
        Task.Run(() =>
        {
            var result = EResult.k_EResultOK;
            try
            {
                if (Directory.Exists(target)) Directory.Delete(target, true);
                foreach (var file in files)
                {
                    var copy = Path.Combine(target, Path.GetRelativePath(source, file.FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                    file.CopyTo(copy, true);
                    File.SetLastWriteTimeUtc(copy, file.LastWriteTimeUtc);
                    lock (SteamAPI.Gate)
                    {
                        var (done, total) = downloads[id.m_PublishedFileId];
                        downloads[id.m_PublishedFileId] = (done + (ulong)file.Length, total);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                result = EResult.k_EResultIOFailure;
            }
            lock (SteamAPI.Gate)
            {
                downloads[id.m_PublishedFileId] = downloads[id.m_PublishedFileId] with { Done = downloads[id.m_PublishedFileId].Total };
                SteamAPI.Posted.Enqueue(new DownloadItemResult_t { m_unAppID = app, m_nPublishedFileId = id, m_eResult = result });
            }
        });
        return true;
    }
}
