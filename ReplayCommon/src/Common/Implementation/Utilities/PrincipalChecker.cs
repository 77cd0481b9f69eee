/*
 * Decides whether a principal is an administrator of this machine: unauthenticated principals are
 * refused first, Windows principals are asked for the built-in Administrator role, and any other
 * principal is asked by role name.
 */
using System;
using System.Security.Principal;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Whether an authenticated user is an administrator of this machine.
    /// </summary>
    public static class PrincipalChecker
    {
        public static bool IsAdministrator(IPrincipal principal)
        {
            // A null principal, a null identity or an unauthenticated identity gives false without
            // any role being asked for.
            if (principal == null || principal.Identity == null || !principal.Identity.IsAuthenticated)
            {
                return false;
            }

            var windowsPrincipal = principal as WindowsPrincipal;
            if (windowsPrincipal != null)
            {
                return windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
            }

            // Non-Windows principals are checked against this exact role name string.
            return principal.IsInRole(@"BUILTIN\Administrators");
        }
    }
}
