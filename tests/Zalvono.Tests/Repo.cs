using System.Diagnostics;

namespace Zalvono.Tests;

/// <summary>Finds the checkout and starts its built programs as their users do.</summary>
static class Repo
{
    public static readonly string Root = Find(AppContext.BaseDirectory);
#if DEBUG
    public const string Configuration = "Debug";
#else
    public const string Configuration = "Release";
#endif

    static string Find(string from)
    {
        for (var dir = new DirectoryInfo(from); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Zalvono.slnx"))) return dir.FullName;
        throw new DirectoryNotFoundException("Zalvono.slnx not found above " + from);
    }

    /// <summary>Runs a program to its end with the given standard input; returns exit code and output.</summary>
    public static (int Code, string Output) Run(string file, IEnumerable<string> args, string input = "",
        IDictionary<string, string?>? env = null)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        if (env is not null) foreach (var (key, value) in env) if (value is null) start.Environment.Remove(key); else start.Environment[key] = value;
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(60_000)) { process.Kill(true); throw new TimeoutException(file); }
        error.Wait();
        return (process.ExitCode, output);
    }
}
