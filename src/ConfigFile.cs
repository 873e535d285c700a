/*
 * Holds the backup root and scan root that Main reads from config.json.
 */
namespace Spectre;

internal class ConfigFile
{
    public string backupsRootFolder { get; set; }
    public string start_folder_recursive_path { get; set; }
}
