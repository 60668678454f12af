/*
 * Process-wide license state written by License.SetLicense; every reader sees the result of the
 * last call.
 */
using System;

namespace EvneVel.Client
{
    internal static  class LicenseObject
    {
        internal static bool IsLicensed { get; set; }
        internal static string LicensedTo { get; set; }
        internal static DateTime Expiry { get; set; }
        internal static bool IsExpired { get; set; }
    }
}
