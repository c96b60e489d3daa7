using System.Security.Principal;

namespace dalnenix.lc.utils
{
    static class UserTokenInformation
    {
        /// <summary>
        /// Whether the process runs in the administrators' role.
        /// </summary>
        public static bool IsAdmin()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
