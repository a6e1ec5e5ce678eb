namespace SyriVio.Common.Windows;

/// <summary>
/// Zero is Invalid, so a default or uninitialised value never reads as a real ACL kind.
/// </summary>
internal enum PrivateStateAclKind
{
    Invalid = 0,
    Private = 1,
    ProtectedLegacy = 2,
    RestrictedInheritance = 3,
    ApplicationLegacyInheritance = 4,
}
