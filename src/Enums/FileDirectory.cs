/*
 * Names the kinds of directories the service uses for its files.
 */
namespace RCM_WinSvc.Enums
{
    public enum FileDirectory {
        ToolsDirectory,
        ToUploadFile,
        GeneratedFile,
        LogFile
    }

}
