/*
 * Checks or fetches one Steam Workshop item for the configured app and prints each result as one
 * line of JSON. The top-level code checks the arguments, loads the game's steam_api64.dll, starts
 * Steam and confirms the app and license. It then either prints Status once or starts a download
 * and polls callbacks until that download ends. Exit codes: 2 usage, 3 missing library or Steam, 4
 * wrong app or license, 5 rejected download, 6 failed or timed-out download.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Steamworks;

const uint AppId = 261550;

// Needs exactly two arguments: status or download, then a nonzero 64-bit id, so "download 0" is
// rejected.
if (args.Length != 2 || (args[0] != "status" && args[0] != "download" || !ulong.TryParse(args[1], out ulong value) || value == 0))
{
    Write(new { error = "Usage: WorkshopBridge status|download publishedFileId" });
    return 2;
}

Environment.SetEnvironmentVariable("SteamAppId", $"{AppId}");
Environment.SetEnvironmentVariable("SteamGameId", $"{AppId}");
string root = Environment.GetEnvironmentVariable("BANNERLORD_ROOT") ?? @"C:\Program Files (x86)\Steam\steamapps\common\Mount & Blade II Bannerlord";
string native = Path.GetFullPath(Path.Combine(root, "bin", "Win64_Shipping_Client", "steam_api64.dll"));
if (!File.Exists(native))
{
    Write(new { error = "game-steam-library-missing", message = "Не найдена Steam-библиотека установленного Bannerlord." });
    return 3;
}
NativeLibrary.SetDllImportResolver(typeof(SteamAPI).Assembly, (name, assembly, search) =>
    name.Contains("steam_api64", StringComparison.OrdinalIgnoreCase) ? NativeLibrary.Load(native) : IntPtr.Zero);

if (!SteamAPI.Init())
{
    Write(new { error = "steam-unavailable", message = "Запустите Steam под владельцем Bannerlord." });
    return 3;
}
try
{
    if (SteamUtils.GetAppID().m_AppId != AppId || !SteamApps.BIsSubscribedApp(new(AppId)))
    {
        Write(new { error = "wrong-app-or-license" });
        return 4;
    }
    var id = new PublishedFileId_t(value);
    if (args[0] == "status")
    {
        Write(Status(id, value, native));
        return 0;
    }
    var state = (EItemState)SteamUGC.GetItemState(id);
    // Already installed with nothing pending and SubModule.xml present means no download, the same
    // test Status applies.
    if ((state & EItemState.k_EItemStateInstalled) != 0
        && (state & (EItemState.k_EItemStateDownloading | EItemState.k_EItemStateDownloadPending | EItemState.k_EItemStateNeedsUpdate)) == 0
        && SteamUGC.GetItemInstallInfo(id, out _, out string? installedDirectory, 32768, out _)
        && Directory.Exists(installedDirectory) && File.Exists(Path.Combine(installedDirectory, "SubModule.xml")))
    {
        Write(Status(id, value, native));
        return 0;
    }
    bool completed = false;
    EResult result = EResult.k_EResultNone;
    // Records only the result for this app and item, and fires only inside SteamAPI.RunCallbacks
    // below.
    using var callback = Callback<DownloadItemResult_t>.Create(r =>
    {
        if (r.m_unAppID.m_AppId == AppId && r.m_nPublishedFileId == id)
        {
            completed = true;
            result = r.m_eResult;
        }
    });
    if (!SteamUGC.DownloadItem(id, false))
    {
        Write(new { error = "steam-download-rejected" });
        return 5;
    }
    // Polls every 50 ms for up to four hours, printing progress at most once a second; report
    // starts at MinValue so the first pass prints at once.
    DateTime deadline = DateTime.UtcNow.AddHours(4);
    DateTime report = DateTime.MinValue;
    while (!completed && DateTime.UtcNow < deadline)
    {
        SteamAPI.RunCallbacks();
        if (DateTime.UtcNow >= report)
        {
            // While completed is false, Status skips install info and reports only download
            // counters.
            Write(Status(id, value, native, completed));
            report = DateTime.UtcNow.AddSeconds(1);
        }
        Thread.Sleep(50);
    }
    // With no callback, result stays k_EResultNone and timedOut is true.
    if (!completed || result != EResult.k_EResultOK)
    {
        Write(new { error = "steam-download-failed", result = result.ToString(), timedOut = !completed });
        return 6;
    }
    Write(Status(id, value, native));
    return 0;
}
finally
{
    // Runs on every path after a successful Init, early returns included.
    SteamAPI.Shutdown();
}

// installed needs the Installed flag without downloading, pending or update flags,
// allowInstallInfo, successful install info, an existing folder and SubModule.xml, and directory
// is null unless all hold.
static object Status(PublishedFileId_t id, ulong value, string native, bool allowInstallInfo = true)
{
    var state = (EItemState)SteamUGC.GetItemState(id);
    bool installed = (state & EItemState.k_EItemStateInstalled) != 0
        && (state & (EItemState.k_EItemStateDownloading | EItemState.k_EItemStateDownloadPending | EItemState.k_EItemStateNeedsUpdate)) == 0;
    ulong pinnedSize = 0;
    string directory = "";
    uint authoritativeTimestamp = 0;
    installed &= allowInstallInfo;
    if (installed)
    {
        installed = SteamUGC.GetItemInstallInfo(id, out pinnedSize, out string? installedDirectory, 32768, out authoritativeTimestamp)
            && Directory.Exists(installedDirectory) && File.Exists(Path.Combine(installedDirectory, "SubModule.xml"));
        directory = installedDirectory ?? "";
    }
    SteamUGC.GetItemDownloadInfo(id, out ulong downloaded, out ulong total);
    return new { publishedFileId = value.ToString(), state = (uint)state, installed, directory = installed ? directory : null, pinnedSize, authoritativeTimestamp, downloaded, total };
}

static void Write(object data) => Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(data));
