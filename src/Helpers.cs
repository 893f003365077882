/*
 * Reports whether the current Windows identity is in the built-in Administrators role, and returns
 * false when there is no identity.
 */
using System.Security.Principal;

namespace BingDailyImage {
    class Helpers {
        public static bool IsAdministrator() {
            var identity = WindowsIdentity.GetCurrent();

            if (identity == null) {
                return false;
            }

            // Under UAC, a non-elevated process holds a filtered token, so this returns false even
            // for an administrator account.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
