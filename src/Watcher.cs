/*
 * Watches one folder for changes to its hidden decoy file. When that file is changed, deleted or
 * renamed away, it copies the backup folder's files back, recreates the decoy and records the
 * decoy's name in securityFolders.json. The constructor starts a FileSystemWatcher right away, and
 * its handlers run on thread-pool threads. The SecurityFolder passed in is shared: RestoreBackup
 * sets its fullFileName and calls its createNewGhostFile. A static lock makes concurrent restores
 * take turns on the JSON file.
 */
namespace Spectre;

using System.Text.Json;
public class Watcher
{
    private string folderPath;
    /// <summary>
    /// The decoy name that handlers compare with e.Name; after each restore it is replaced by what
    /// createNewGhostFile returns.
    /// </summary>
    private string fileName;
    private string backupFolder;
    private SecurityFolder securityFolder;
    /// <summary>
    /// Kept as a field so RestoreBackup can switch EnableRaisingEvents off and on.
    /// </summary>
    FileSystemWatcher watcher;
    // Watchers run on threads of their own; one at a time reads and rewrites securityFolders.json.
    private static object securityFoldersJsonLock = new object();

    public Watcher(string folderPath, string fileName, string backupFolder, SecurityFolder securityFolder)
    {
        this.folderPath = folderPath;
        this.fileName = fileName;
        this.backupFolder = backupFolder;
        this.securityFolder = securityFolder;

        this.watcher = CreateWatcher();
    }

    public FileSystemWatcher CreateWatcher()
    {
        // With this many notify flags, attribute, size, access-time and security updates to the
        // decoy all surface as Changed events.
        var watcher = new FileSystemWatcher(folderPath)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                           NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite |
                           NotifyFilters.LastAccess | NotifyFilters.CreationTime | NotifyFilters.Security
        };

        // Event handlers
        watcher.Changed += OnChanged;
        watcher.Created += OnCreated;
        watcher.Deleted += OnDeleted;
        watcher.Renamed += OnRenamed;
        watcher.Error += OnError;

        watcher.Filter = "*";
        // Subfolder events arrive here too, but e.Name then carries the relative path, for example
        // "sub\x.pdf", so only a decoy in the top folder can equal fileName.
        watcher.IncludeSubdirectories = true;
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        // Changed is the only type this handler is subscribed for, so this guard only makes that
        // explicit.
        if (e.ChangeType != WatcherChangeTypes.Changed)
        {
            return;
        }

        if (e.Name == fileName)
        {
            Console.WriteLine($"Changed: {e.FullPath} {fileName}");
            Console.WriteLine($"---------------------");
            Console.WriteLine($"Ghost afetado!");
            // Passing true makes RestoreBackup draw a new random name before recreating the decoy,
            // so the altered file keeps the old name and this watcher follows the new one.
            RestoreBackup(isGhostChanged: true);
        }
    }

// specific handlers for each event 
    private void OnCreated(object sender, FileSystemEventArgs e)
    {
        Console.WriteLine($"Created: {e.FullPath}");
    }

    private void OnDeleted(object sender, FileSystemEventArgs e)
    {
        Console.WriteLine($"Deleted: {e.FullPath}");
        if (e.Name == fileName) 
        {
            Console.WriteLine($"---------------------");
            Console.WriteLine($"Ghost afetado!");
            Console.WriteLine($"O arquivo Ghost \"{e.Name}\" é um arquivo necessário para o funcionamento do sistema (Spectre)! Por favor, não o modifique!");
            // Passing false recreates an empty hidden decoy under the same name.
            RestoreBackup(isGhostChanged: false);
        }
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        // Only the old name is checked, so renaming some other file to the decoy's name restores
        // nothing; the renamed decoy stays under its new name beside the recreated one.
        if (e.OldName == fileName)
        {
            Console.WriteLine($"---------------------");
            Console.WriteLine($"Ghost afetado!");
            RestoreBackup(isGhostChanged: false);
        }
        Console.WriteLine("Renamed:");
        Console.WriteLine($"    Old: {e.OldFullPath}");
        Console.WriteLine($"    New: {e.FullPath}");
        Console.WriteLine($"---------------------");
    }

    /// <summary>
    /// Watcher errors are only logged; nothing here restarts the watcher.
    /// </summary>
    private static void OnError(object sender, ErrorEventArgs e) =>
        PrintException(e.GetException());

    private static void PrintException(Exception ex)
    {
        if(ex != null)
        {
            Console.WriteLine($"Message: {ex.Message}");
            Console.WriteLine("Stacktrace:");
            Console.WriteLine(ex.StackTrace);
            Console.WriteLine();
            // Recurses through InnerException until it is null, printing each exception in the
            // chain.
            PrintException(ex.InnerException);
        }
    }

    public void RestoreBackup(Boolean isGhostChanged, int retries = 3)
    {
        try
        {
            // Events are turned off first so the restore's own copies and decoy creation don't
            // re-enter these handlers.
            watcher.EnableRaisingEvents = false;
            Thread.Sleep(50);
            // Only the backup's top-level files are copied back, overwriting files of the same
            // name; files added to the folder since then are left in place.
            string backupPath = backupFolder;
            string sourcePath = folderPath;

            // Verifica se o diretório de Backup existe
            if (Directory.Exists(backupPath))
            {
                // Copia os arquivos da pasta de backup para a pasta de trabalho
                foreach (string file in Directory.GetFiles(backupPath))
                {
                    // Obtém o nome do arquivo sem o caminho
                    string fileName = Path.GetFileName(file);

                    // Cria o caminho de destino combinando a pasta de origem e o nome do arquivo
                    string destFile = Path.Combine(sourcePath, fileName);

                    // Copia o arquivo
                    File.Copy(file, destFile, overwrite: true);
                }
                Console.WriteLine($"Backup restaurado de {backupPath} para {sourcePath}");
            }
            else
            {
                Console.WriteLine("Diretório de Backup não encontrado");
            }
            Console.WriteLine($"---------------------");
            
            // picks a new ghost name (if necessary), recreates the ghost file
            // and updates the watcher's filename to the ghost file.
            if (isGhostChanged)
            {
                // The new name comes from the same generators the constructor uses, for example
                // "kuxoba" plus "pdf" gives "kuxoba.pdf".
                string newFileName = securityFolder.GenerateRandomGhostName();
                newFileName = newFileName + '.' + securityFolder.GenerateRandomFileExtension();
                securityFolder.fullFileName = newFileName;
            }

            // File.Create truncates an existing file, and createNewGhostFile returns fullFileName,
            // so fileName and the stored name stay equal.
            fileName = securityFolder.createNewGhostFile();
            string security_folder_json_path = securityFolder.security_folders_json_path;
            lock (securityFoldersJsonLock)
            {
                SecurityFolderJsonStructure[] securityFolders = JsonSerializer.Deserialize<SecurityFolderJsonStructure[]>(File.ReadAllText(security_folder_json_path)); 
                foreach (SecurityFolderJsonStructure folderJsonObj in securityFolders)
                {
                    if (folderJsonObj.folderPath == securityFolder.folderPath)
                    {
                        // Generated names contain only letters, so splitting "kuxoba.pdf" yields
                        // "kuxoba" and "pdf".
                        string updated_file_name = securityFolder.fullFileName.Split('.')[0];
                        string updated_extension_name = securityFolder.fullFileName.Split('.')[1];
                        // Array.IndexOf finds this same object, so these writes update
                        // folderJsonObj in place.
                        securityFolders[Array.IndexOf(securityFolders, folderJsonObj)].fullFileName = securityFolder.fullFileName;
                        securityFolders[Array.IndexOf(securityFolders, folderJsonObj)].file = updated_file_name;
                        securityFolders[Array.IndexOf(securityFolders, folderJsonObj)].extension = updated_extension_name;

                        // The whole array is written back, so entries for other folders are kept
                        // as they were read.
                        string json_serialized_folders = JsonSerializer.Serialize(securityFolders);
                        File.WriteAllText(security_folder_json_path, json_serialized_folders);
                    }
                }
            }
            // Events are re-enabled once a restore completes, or after its last failed try.
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception e)
        {
            Console.WriteLine("Erro ao restaurar backup!");
            // With the default of 3, there can be up to four attempts; each nested call turns
            // events off again and turns them on if it succeeds.
            if (retries > 0)
            {
                RestoreBackup(isGhostChanged, retries - 1);
            }
            else
            {
                watcher.EnableRaisingEvents = true;
            }
            Console.WriteLine(e.Message);
        }
    }
}
