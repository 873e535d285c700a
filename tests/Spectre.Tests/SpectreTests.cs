/*
 * Runs the built Spectre as a separate process against a fresh temporary tree from SpectreRun and
 * judges it only from outside: securityFolders.json, the files in the tree and backups, the exit
 * code and the captured console output. The tests cover several behaviours. Each folder gets a
 * backup of its top-level files and an empty decoy. Only one instance may run at a time. A restart
 * reuses stored entries. Touching a decoy restores its folder. Failures are reported while
 * watching goes on, and watchers survive heavy garbage collection.
 */
using Xunit;

namespace Spectre.Tests;

public class SpectreTests
{
    [Fact]
    public void FirstStartGuardsEveryFolderOfTheTree()
    {
        // two folders of one name, and BKPs inside the tree with a backup from an earlier run
        using var run = new SpectreRun("docs", "docs/inner", "other/docs", "BKPs/docs-2026-01-01 00-00-00");
        // Moving the backups root inside the tree puts BKPs under tree/, so the run must skip that
        // folder instead of guarding its own backups.
        run.WriteConfig(run.Tree + "/");
        var spectre = run.Start();
        // The leftover backup from an earlier run sits under BKPs, so its absence from the list
        // shows BKPs was not guarded.
        Assert.DoesNotContain("docs-2026-01-01", File.ReadAllText(Path.Combine(run.App, "securityFolders.json")));
        foreach (string folder in new[] { "docs", "docs/inner", "other/docs" })
        {
            var entry = run.Entry(folder);
            Assert.Equal(Path.Combine(run.Tree, "BKPs"), Path.GetDirectoryName(entry["backupFolder"]));
            // The backup folder name starts with the folder's last segment and a dash, so both
            // "docs" and "other/docs" give names starting "docs-".
            Assert.StartsWith(Path.GetFileName(folder) + "-", Path.GetFileName(entry["backupFolder"]));
            // top-level files only
            Assert.Equal(new[] { "file.txt" }, Directory.GetFiles(entry["backupFolder"]).Select(Path.GetFileName));
            Assert.Equal("original " + folder, File.ReadAllText(Path.Combine(entry["backupFolder"], "file.txt")));
            // A decoy is a zero-length file planted inside the guarded folder.
            Assert.Equal(0, new FileInfo(Path.Combine(run.Tree, folder, entry["fullFileName"])).Length);
            // Each guarded folder is printed as its path, backup folder and decoy name, one per
            // line.
            Assert.Contains($"{entry["folderPath"]}\n{entry["backupFolder"]}\n{entry["fullFileName"]}\n", spectre.Output);
        }
        Assert.Equal(0, spectre.End());
    }

    [Fact]
    public void OnlyOneInstanceRunsAtATime()
    {
        using var run = new SpectreRun();
        var first = run.Start();
        // The running instance records its process id in pid.txt beside the program.
        Assert.Equal(first.Process.Id.ToString(), File.ReadAllText(Path.Combine(run.App, "pid.txt")));
        var second = run.Start();
        Assert.True(second.Process.HasExited);
        Assert.Equal(1, second.Process.ExitCode);
        Assert.Contains("Spectre já está em execução", second.Output);
        Assert.Equal(0, first.End());
        // A third start prompts normally, so ending the first instance frees the single-instance
        // check.
        Assert.Contains("Press enter to exit.", run.Start().Output);
    }

    [Fact]
    public void RestartKeepsTheStoredDecoyAndBackup()
    {
        using var run = new SpectreRun("docs");
        // The first run creates the entry; the second must reuse it rather than plant a new decoy.
        run.Start().End();
        var stored = run.Entry("docs");
        var spectre = run.Start();
        var entry = run.Entry("docs");
        Assert.Equal(stored["fullFileName"], entry["fullFileName"]);
        Assert.Equal(stored["backupFolder"], entry["backupFolder"]);
        string docs = Path.Combine(run.Tree, "docs"), decoy = Path.Combine(docs, stored["fullFileName"]);
        // Only file.txt and the one stored decoy exist, so the restart planted nothing extra.
        Assert.Equal(2, Directory.GetFiles(docs).Length);
        Assert.Contains(stored["fullFileName"], spectre.Output);

        File.Delete(decoy);
        SpectreRun.Until(() => File.Exists(decoy));
        // Replanting under the stored name still leaves exactly two files.
        Assert.Equal(2, Directory.GetFiles(docs).Length);
        spectre.End();
    }

    [Fact]
    public void ChangedDecoyRestoresTheFolderUnderANewDecoyAndOtherEventsAreOnlyLogged()
    {
        using var run = new SpectreRun("docs");
        var spectre = run.Start();
        string docs = Path.Combine(run.Tree, "docs"), file = Path.Combine(docs, "file.txt");
        string decoy = run.Entry("docs")["fullFileName"];
        File.WriteAllText(file, "tampered");
        File.WriteAllText(Path.Combine(docs, "new.txt"), "");
        SpectreRun.Until(() => spectre.Output.Contains("Created: " + Path.Combine(docs, "new.txt")));
        // Changing other files and creating new.txt are only logged, so the tampered content
        // stays.
        Assert.Equal("tampered", File.ReadAllText(file));

        File.AppendAllText(Path.Combine(docs, decoy), "changed\n");
        // Changing the decoy's content restores file.txt from the backup, and the entry moves to a
        // fresh decoy name.
        SpectreRun.Until(() => File.ReadAllText(file) == "original docs" && run.Entry("docs")["fullFileName"] != decoy);
        Assert.True(File.Exists(Path.Combine(docs, run.Entry("docs")["fullFileName"])));
        spectre.End();
    }

    [Theory]
    [InlineData("deleted")]
    [InlineData("renamed")]
    public void DeletedOrRenamedDecoyRestoresTheFolderUnderTheSameName(string how)
    {
        using var run = new SpectreRun("docs");
        var spectre = run.Start();
        string docs = Path.Combine(run.Tree, "docs"), file = Path.Combine(docs, "file.txt");
        string decoy = Path.Combine(docs, run.Entry("docs")["fullFileName"]);
        File.WriteAllText(file, "tampered");
        if (how == "deleted")
        {
            File.Delete(decoy);
        }
        else
        {
            File.Move(decoy, decoy + ".old");
        }
        SpectreRun.Until(() => File.Exists(decoy) && File.ReadAllText(file) == "original docs");
        // Unlike a changed decoy, a deleted or renamed one is replanted under its old name.
        Assert.Equal(Path.GetFileName(decoy), run.Entry("docs")["fullFileName"]);
        spectre.End();
    }

    [Fact]
    public void MissingBackupIsReportedAndTheDecoyStillReplanted()
    {
        using var run = new SpectreRun("docs");
        var spectre = run.Start();
        string decoy = Path.Combine(run.Tree, "docs", run.Entry("docs")["fullFileName"]);
        // Removing the backup first makes the restore fail with the missing-backup message, yet
        // the decoy is still recreated.
        Directory.Delete(run.Entry("docs")["backupFolder"], true);
        File.Delete(decoy);
        SpectreRun.Until(() => spectre.Output.Contains("Diretório de Backup não encontrado") && File.Exists(decoy));

        // with securityFolders.json gone every try fails: the error is printed and the watcher goes on
        string json = Path.Combine(run.App, "securityFolders.json");
        File.Delete(json);
        File.Delete(decoy);
        // The printed error names the missing json file, and the decoy still returns.
        SpectreRun.Until(() => spectre.Output.Contains(json) && File.Exists(decoy));
        File.Delete(decoy);
        // A second deletion shows the watcher keeps working after that failure.
        SpectreRun.Until(() => File.Exists(decoy));
        spectre.End();
    }

    [Fact]
    public void WatchersOutliveGarbageCollections()
    {
        using var run = new SpectreRun("a", "b", "c");
        // DOTNET_GCgen0size of 0x10000, which is 65536 bytes, shrinks generation 0 so the process
        // collects garbage often.
        var spectre = run.Start(gen0size: "0x10000");
        for (int i = 0; i < 3000; i++)
        {
            File.WriteAllText(Path.Combine(run.Tree, "c", $"burst{i}.txt"), "");
        }
        // Waiting for the last of the 3000 burst files to be logged ensures the collections have
        // happened before the other folders are tested.
        SpectreRun.Until(() => spectre.Output.Contains("burst2999.txt"));
        foreach (string folder in new[] { "a", "b" })
        {
            string file = Path.Combine(run.Tree, folder, "file.txt");
            File.WriteAllText(file, "tampered");
            File.AppendAllText(Path.Combine(run.Tree, folder, run.Entry(folder)["fullFileName"]), "changed\n");
            // Restores in a and b prove their watchers were not collected during the burst in c.
            SpectreRun.Until(() => File.ReadAllText(file) == "original " + folder);
        }
        spectre.End();
    }
}
