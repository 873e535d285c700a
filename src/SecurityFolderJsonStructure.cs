/*
 * One securityFolders.json entry: a watched folder, its hidden decoy file name and its backup
 * folder.
 */
namespace Spectre;

internal class SecurityFolderJsonStructure
{
    public string folderPath { get; set; }
    public string file { get; set; }
    public string extension { get; set; }
    public string fullFileName { get; set; }
    public string backupFolder { get; set; }
}
