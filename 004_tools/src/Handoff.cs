using System.Text.Json;

/// <summary>The handoff folder the game was started with: the existing absolute folder named by
/// the setting WRP_HANDOFF_FOLDER, which the game's module reads too.</summary>
internal static class Handoff {
  internal const string Setting = "WRP_HANDOFF_FOLDER";

  /// <summary>
  /// The order argument is never read; only the environment setting decides. An empty, relative or
  /// missing folder throws before any handoff file is touched.
  /// </summary>
  internal static string FolderFor(JsonElement order) {
    var folder = Environment.GetEnvironmentVariable(Setting);
    if (string.IsNullOrEmpty(folder) || !Path.IsPathRooted(folder) || !Directory.Exists(folder)) {
      throw new DirectoryNotFoundException(Setting + " must name the existing handoff folder");
    }
    return Path.GetFullPath(folder);
  }
}
