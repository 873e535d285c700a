using System.Diagnostics;
using System.Text.Json;

namespace Spectre;
internal class MyClassCS
{
    // Holds every Watcher for the life of the program, so the garbage collector leaves them running.
    private static List<Watcher> watchers = new List<Watcher>();

    private static void Main()
    {
        string spectreExecFolder = AppContext.BaseDirectory;
        ConfigFile? configJsonFile = JsonSerializer.Deserialize<ConfigFile>(File.ReadAllText(spectreExecFolder + "config.json"));
        string pid_file_path = spectreExecFolder + @"pid.txt";

        string backupsDefaultFolder = configJsonFile.backupsRootFolder + "BKPs";
        string start_folder_recursive = configJsonFile.start_folder_recursive_path;
        string security_folders_json = spectreExecFolder + "securityFolders.json";


        // A non-empty pid file is taken to mean another instance is running; an absent or empty
        // file lets startup continue.
        if (File.Exists(pid_file_path) && new FileInfo(pid_file_path).Length != 0)
        {
            Console.WriteLine("Spectre já está em execução");
            Environment.Exit(1);
        }
        // Records this process id so a second start finds a non-empty file and exits.
        File.WriteAllText(pid_file_path, Process.GetCurrentProcess().Id.ToString());

        // get all folders in the root folder
        string[] allFolders = Directory.GetDirectories(start_folder_recursive, "*", SearchOption.AllDirectories);

        // Entries saved by an earlier run; a folder listed here keeps its stored decoy name and
        // backup folder.
        SecurityFolderJsonStructure[] securityFolders = JsonSerializer.Deserialize<SecurityFolderJsonStructure[]>(File.ReadAllText(security_folders_json)); 
        List<SecurityFolder> new_securityFolders = new List<SecurityFolder>();

        // Every subfolder at any depth gets its own watcher, and each watcher also includes
        // subdirectories, so one change deep in the tree can reach several watchers.
        foreach (string folder in allFolders)
        {
            // ignorar a pasta de backups
            if (folder != backupsDefaultFolder && !folder.StartsWith(backupsDefaultFolder + Path.DirectorySeparatorChar))
            {
                bool wasFolderCreated = false;
                // verifica se a pasta já foi criada
                foreach (SecurityFolderJsonStructure securityFolderObj in securityFolders)
                {
                    if (securityFolderObj.folderPath == folder)
                    {
                        wasFolderCreated = true;
                        // The constructor still copies the folder into a new timestamped backup,
                        // but the stored backupFolder and decoy name replace its own.
                        SecurityFolder securityFolder = new SecurityFolder(folder, backupsDefaultFolder, security_folders_json);
                        securityFolder.file = securityFolderObj.file;
                        securityFolder.extension = securityFolderObj.extension;
                        securityFolder.fullFileName = securityFolderObj.fullFileName;
                        securityFolder.backupFolder = securityFolderObj.backupFolder;
                        new_securityFolders.Add(securityFolder);
                        Watcher watcherSecurityFolder = new Watcher(folder, securityFolderObj.fullFileName, securityFolderObj.backupFolder, securityFolder);
                        watchers.Add(watcherSecurityFolder);
                    }
                }
                if (!wasFolderCreated)
                {
                    // criar novo objeto SecurityFolder, gerar random ghost file, criar arquivo ghost, criar backup.
                    SecurityFolder securityFolder = new SecurityFolder(folder, backupsDefaultFolder, security_folders_json);
                    new_securityFolders.Add(securityFolder);
                    // The decoy is planted before its watcher starts.
                    securityFolder.createNewGhostFile();
                    Watcher watcherSecurityFolder = new Watcher(folder, securityFolder.fullFileName, securityFolder.backupFolder, securityFolder);
                    watchers.Add(watcherSecurityFolder);
                }
            }
        }
        string json_serialized_folders = JsonSerializer.Serialize(new_securityFolders);
        File.WriteAllText(security_folders_json, json_serialized_folders);
        
        // display an initial report of all folders and their backup files
        Console.WriteLine("\n");
        Console.WriteLine("List of security folders:");
        foreach (SecurityFolder folder in new_securityFolders)
        {
            Console.WriteLine("----");
            Console.WriteLine(folder.folderPath);
            Console.WriteLine(folder.backupFolder);
            Console.WriteLine(folder.fullFileName);
        }
        Console.WriteLine("\n");
        
        // prevents app from closing until user presses a key
        Console.WriteLine("Press enter to exit.");
        // Watchers only run while Main blocks here; once it returns the process ends and
        // monitoring stops.
        Console.ReadLine();
        // An empty pid file lets the next start continue.
        File.WriteAllText(pid_file_path, "");
    }

    public static void PrintIp()
    {
        using (Process p = new Process())
        {
            p.StartInfo.FileName = "ipconfig.exe";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();

            Console.WriteLine(p.StandardOutput.ReadToEnd());

            p.WaitForExit();
        }
    }
}
