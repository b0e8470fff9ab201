/*
 * Runs the launcher's ProjectInspect.exe under mono with no arguments. It expects exit code 1 and
 * a single JSON error saying both roots are required.
 */
namespace Zalvono.Tests;

public class ProjectInspectTests
{
    [Fact]
    public void WithoutItsTwoRootsItAnswersOneJsonErrorAndExitsOne()
    {
        var exe = Path.Combine(Repo.Root, "001_ZalvonoRPLauncher", "bin", Repo.Configuration, "net48", "ProjectInspect.exe");
        var (code, output) = Repo.Run("mono", [exe]);
        Assert.Equal(1, code);
        Assert.Equal("{\"ok\":false,\"error\":\"Game and project roots required.\"}", output.Trim());
    }
}
