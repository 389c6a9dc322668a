/*
 * Outcome states of a process; Error is zero, an unset field's value.
 */
namespace RCM_WinSvc.Enums
{
    public enum ProcessStatusType
    {
        Error,
        Success,
        ProcessWithError,
        Processing
    }

}
