/*
 * Kinds of upload list; the only member is explicitly one.
 */
namespace RCM_WinSvc.Enums
{
    public enum UploadClientServerListType
    {
        ModuleUpdateHistory = 1
    }
}
