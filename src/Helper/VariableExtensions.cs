/*
 * A null test that works even when called on a null reference.
 */
namespace RCM_WinSvc.Helper
{
    public static class VariableExtensions
    {
        public static bool IsNull(this object value)
        {
            return value == null;
        }
    }
}
