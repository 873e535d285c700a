using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Spectre.Tests;

/// <summary>
/// A temporary folder of its own for the built Spectre: app/ holds the program beside its
/// config.json and securityFolders.json, tree/ is the guarded start folder, BKPs/ lies beside it.
/// </summary>
public sealed class SpectreRun : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "spectre-" + Guid.NewGuid().ToString("N"));
    public string App => Path.Combine(Root, "app");
    public string Tree => Path.Combine(Root, "tree");
    private readonly List<Process> processes = new();

    /// <summary>Each folder under tree/ gets a file.txt reading "original " + its name.</summary>
    public SpectreRun(params string[] folders)
    {
        Directory.CreateDirectory(App);
        foreach (string name in new[] { "Spectre.dll", "Spectre.runtimeconfig.json" })
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(App, name));
        }
        WriteConfig(Root + "/");
        File.WriteAllText(Path.Combine(App, "securityFolders.json"), "[]");
        Directory.CreateDirectory(Tree);
        foreach (string folder in folders)
        {
            Directory.CreateDirectory(Path.Combine(Tree, folder));
            File.WriteAllText(Path.Combine(Tree, folder, "file.txt"), "original " + folder);
        }
    }

    /// <summary>Writes config.json: backups under the given root, tree/ guarded.</summary>
    public void WriteConfig(string backupsRootFolder) =>
        File.WriteAllText(Path.Combine(App, "config.json"), JsonSerializer.Serialize(new { backupsRootFolder, start_folder_recursive_path = Tree }));

    /// <summary>Starts Spectre and waits until it prompts for Enter or exits.</summary>
    public Instance Start(string? gen0size = null)
    {
        var info = new ProcessStartInfo("dotnet", new[] { Path.Combine(App, "Spectre.dll") }) { RedirectStandardInput = true, RedirectStandardOutput = true };
        if (gen0size != null)
        {
            info.Environment["DOTNET_GCgen0size"] = gen0size;
        }
        var instance = new Instance(Process.Start(info)!);
        processes.Add(instance.Process);
        Until(() => instance.Output.Contains("Press enter to exit.") || instance.Process.HasExited);
        if (instance.Process.HasExited)
        {
            instance.Process.WaitForExit();
        }
        return instance;
    }

    /// <summary>The securityFolders.json entry of a folder under tree/.</summary>
    public Dictionary<string, string> Entry(string folder) =>
        JsonSerializer.Deserialize<Dictionary<string, string>[]>(File.ReadAllText(Path.Combine(App, "securityFolders.json")))!
            .Single(entry => entry["folderPath"] == Path.Combine(Tree, folder));

    /// <summary>Polls for up to 15 seconds; a throw while polling counts as not yet.</summary>
    public static void Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(15))
        {
            try
            {
                if (condition())
                {
                    return;
                }
            }
            catch (Exception)
            {
            }
            Thread.Sleep(50);
        }
        Assert.Fail("condition not met within 15 seconds");
    }

    public void Dispose()
    {
        foreach (Process process in processes.Where(process => !process.HasExited))
        {
            process.Kill();
        }
        Directory.Delete(Root, true);
    }

    public sealed class Instance
    {
        public readonly Process Process;
        private readonly StringBuilder output = new();

        public Instance(Process process)
        {
            Process = process;
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>Sends Enter and returns the exit code.</summary>
        public int End()
        {
            Process.StandardInput.WriteLine();
            Assert.True(Process.WaitForExit(15000));
            Process.WaitForExit();
            return Process.ExitCode;
        }
    }
}
