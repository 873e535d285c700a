namespace Spectre;

/// <summary>
/// One guarded folder: its decoy name and its backup location. Constructing one copies the folder's
/// top-level files right away.
/// </summary>
public class SecurityFolder
{
    public string backupFolder { get; set; }
    public string folderPath { get; set; }
    public string file { get; set; }
    public string extension { get; set; }
    public string fullFileName { get; set; }
    public string security_folders_json_path { get; set; }
    public SecurityFolder(string folderPath, string backupsDefaultFolder, string securityFolderJson)
    {
        this.folderPath = folderPath;

        this.file = GenerateRandomGhostName();
        this.extension = GenerateRandomFileExtension();
        this.fullFileName = this.file + '.' + this.extension;

        this.backupFolder = GenerateBackupFolder(backupsDefaultFolder, folderPath);
        this.security_folders_json_path = securityFolderJson;
    }

    public string GenerateRandomGhostName()
    {
        Random random = new Random();
        // Target length is 5 to 14, as the upper bound is exclusive. Letters come in
        // consonant-vowel pairs and some entries are two letters, so the real length can differ.
        // For a target of 5, pairs are added at the start and at i = 2 and 4, giving three pairs.
        int newFileNameLenght = random.Next(5, 15);
        string nomeNovo = "";

        string[] consoantes = { "b", "c", "d", "f", "g", "h", "j", "k", "l", "m", "l", "n", "p", "q", "r", "s", "sh", "zh", "t", "v", "w", "x" };
        string[] vogais = { "a", "e", "i", "o", "u", "ae", "y" };
        
        // gera o nome
        nomeNovo += consoantes[random.Next(consoantes.Length)].ToUpper();
        nomeNovo += vogais[random.Next(vogais.Length)];
        for (int i = 2; i < newFileNameLenght; i++)
        {
            nomeNovo += consoantes[random.Next(consoantes.Length)];
            i++;
            nomeNovo += vogais[random.Next(vogais.Length)];
        }
        // The whole name is lowercased, so the decoy path built from fullFileName matches it.
        return nomeNovo.ToLower();
    }

    public string GenerateRandomFileExtension()
    {
        Random random = new Random();
        string[] fileExtensions = { "csv", "doc", "docx", "exe", "html", "jpg", "mp3", "pdf", "png", "ppt", "pptx", "txt", "xls", "xlsx", "zip" };
        // The upper bound of Next is exclusive, so every extension can be picked.
        return fileExtensions[random.Next(fileExtensions.Length)];
    }

    private string GenerateBackupFolder(string backupsDefaultFolder, string folderPath)
    {
        // create new security folder, called backups, containing the name of the folder + datetime
        string folderName = Path.GetFileName(folderPath);
        // Backup folders are named after the folder plus a timestamp to the second, so each run
        // makes a new backup folder; one of the same name made in the same second gets a number.
        string backupName = folderName + "-" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
        string backupPath = Path.Combine(backupsDefaultFolder, backupName);
        for (int i = 2; Directory.Exists(backupPath); i++)
        {
            backupPath = Path.Combine(backupsDefaultFolder, backupName + " (" + i + ")");
        }
        Directory.CreateDirectory(backupPath);

        // copy existing files to backup folder
        if (Directory.Exists(backupPath))
        {
            // loop through files in the source folder
            foreach (string file in Directory.GetFiles(folderPath))
            {
                // get the filename without the path
                string fileName = Path.GetFileName(file);

                // create the destination path by combining the destination folder and the filename
                string destFile = Path.Combine(backupPath, fileName);

                // copy the file
                File.Copy(file, destFile);
            }
        }
        else
        {
            Console.WriteLine("Erro ao gerar pasta de Backups");
        }
        return backupPath;
    }

    /// <summary>
    /// Creates an empty hidden decoy named fullFileName. File.Create overwrites an existing file of
    /// that name. The name is returned so the Watcher can track it.
    /// </summary>
    public string createNewGhostFile()
    {
        string ghostFullPath = Path.Combine(folderPath, fullFileName.ToLower());
        
        // Create the file
        FileStream fs = File.Create(ghostFullPath);
    
        // Set the hidden attribute
        File.SetAttributes(ghostFullPath, File.GetAttributes(ghostFullPath) | FileAttributes.Hidden);
        fs.Close();
    
        return fullFileName;
    }
}
