/*
 * Sorts an object's owner and DACL allow grants into accepted layouts, and checks single path
 * components against Windows naming rules. Classify tries the layouts in a fixed order, each
 * through Exact, which matches the grants one-to-one with a SID set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyriVio.Common.Windows
{
    internal readonly record struct PrivateStateGrant(
        string Sid, int Mask, byte Flags, byte Type);

    internal static class PrivateStatePolicy
    {
        internal const string SystemSid = "S-1-5-18";
        internal const string AdministratorsSid = "S-1-5-32-544";
        internal const string OwnerRightsSid = "S-1-3-4";
        internal const int FullControl = 0x001F01FF;

        /// <summary>
        /// The owner must equal the current SID. Protected DACLs can pass as Private or
        /// ProtectedLegacy. Unprotected ones need inherited bit 0x10 on every grant and pass as
        /// RestrictedInheritance or ApplicationLegacyInheritance, the latter only when the current
        /// SID is neither System nor Administrators.
        /// </summary>
        internal static PrivateStateAclKind Classify(
            string owner, string current, bool protectedDacl, bool directory,
            IReadOnlyList<PrivateStateGrant> grants)
        {
            if (owner != current || string.IsNullOrEmpty(current)) return PrivateStateAclKind.Invalid;
            var exact = current == SystemSid ? new[] { current } : new[] { current, SystemSid };
            // Directory grants must carry the object and container inherit flags (3). File grants
            // carry none, except in the alternate file ProtectedLegacy form.
            byte baseFlags = (byte)(directory ? 3 : 0);
            if (protectedDacl && Exact(grants, exact, baseFlags)) return PrivateStateAclKind.Private;
            if (protectedDacl && (Exact(grants, [SystemSid, AdministratorsSid, OwnerRightsSid], baseFlags) ||
                (!directory && Exact(grants, [SystemSid, AdministratorsSid, OwnerRightsSid], 3))))
                return PrivateStateAclKind.ProtectedLegacy;
            if (!protectedDacl && Exact(grants, exact, (byte)(baseFlags | 0x10)))
                return PrivateStateAclKind.RestrictedInheritance;
            return !protectedDacl && current != SystemSid && current != AdministratorsSid &&
                Exact(grants, [current, SystemSid, AdministratorsSid], (byte)(baseFlags | 0x10))
                ? PrivateStateAclKind.ApplicationLegacyInheritance : PrivateStateAclKind.Invalid;
        }

        /// <summary>
        /// For example, sids [user, System] with grants [user, user] fail: the count and per-grant
        /// checks pass, but System appears zero times.
        /// </summary>
        private static bool Exact(IReadOnlyList<PrivateStateGrant> grants, string[] sids, byte flags) =>
            grants.Count == sids.Length && grants.All(grant => grant.Type == 0 &&
                grant.Mask == FullControl && grant.Flags == flags && sids.Contains(grant.Sid, StringComparer.Ordinal)) &&
            sids.All(sid => grants.Count(grant => grant.Sid == sid) == 1);

        internal static bool ValidComponent(string name)
        {
            if (name.Length == 0 || name.EndsWith(' ') || name.EndsWith('.') ||
                name.Any(c => c < ' ' || @"<>:""/\|?*".Contains(c))) return false;
            // Device names are judged by the part before the first dot, with trailing spaces
            // removed. So "com1.txt" and "NUL .log" are rejected, while "COM0" and "COM10" pass.
            var stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
            string[] reserved = ["CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$"];
            if (reserved.Contains(stem)) return false;
            return stem is not (['C', 'O', 'M', _] or ['L', 'P', 'T', _]) ||
                   !"123456789¹²³".Contains(stem[3]);
        }
    }
}
