using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace SyriVio.Common.Windows
{
    /// <summary>
    /// The store every state file goes through. With createIfMissing the file lives in this
    /// program's own private state, whose folder is created with the private layout or checked and
    /// re-secured; without it the folder belongs to another program and is only read.
    /// </summary>
    internal static class PrivateState
    {
        internal static string PrepareDirectory(string path, bool createIfMissing)
        {
            var directory = new DirectoryInfo(Path.GetFullPath(path));
            if (!PrivateStatePolicy.ValidComponent(directory.Name)) throw new PrivateStateCorruptException();
            if (!createIfMissing) return directory.FullName;
            if (!directory.Exists) directory.Create(PrivateLayout(new DirectorySecurity(), true));
            else Secure(directory);
            return directory.FullName;
        }

        internal static byte[] ReadBytes(string path, int maximum, bool createIfMissing)
        {
            var file = Prepare(path, createIfMissing);
            using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (createIfMissing) Secure(file);
            // One byte past the maximum is asked for, so an oversized file is caught without
            // reading the rest of it.
            var buffer = new byte[maximum + 1];
            var read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            return read > maximum ? throw new PrivateStateCorruptException() : buffer[..read];
        }

        internal static string ReadText(string path, int maximum, bool createIfMissing) =>
            Encoding.UTF8.GetString(ReadBytes(path, maximum, createIfMissing));

        /// <summary>
        /// The data goes to a temporary file beside the target, reaches the disk, and only then is
        /// moved onto the target; without overwrite an existing target makes the move throw.
        /// </summary>
        internal static async Task WriteAtomicAsync(
            string target, ReadOnlyMemory<byte> data, bool createIfMissing, bool overwrite)
        {
            var file = Prepare(target, createIfMissing);
            var temporary = Path.Combine(file.DirectoryName!, "." + file.Name + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await stream.WriteAsync(data).ConfigureAwait(false);
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temporary, file.FullName, overwrite);
            }
            finally
            {
                File.Delete(temporary);
            }
        }

        internal static void Remove(string path, bool createIfMissing) =>
            File.Delete(Prepare(path, createIfMissing).FullName);

        internal static Task<string> PersistentIdentifierAsync(string target, bool createIfMissing) =>
            PrivateStateIdentity.ReadOrCreateAsync(
                () => ReadText(target, 256, createIfMissing),
                identifier => WriteAtomicAsync(target, Encoding.UTF8.GetBytes(identifier), createIfMissing, false));

        internal static Task<string> InstallationIdentifierAsync(string stateDirectory, bool createIfMissing) =>
            PersistentIdentifierAsync(Path.Combine(stateDirectory, "installation-id"), createIfMissing);

        private static FileInfo Prepare(string path, bool createIfMissing)
        {
            var full = Path.GetFullPath(path);
            if (!PrivateStatePolicy.ValidComponent(Path.GetFileName(full))) throw new PrivateStateCorruptException();
            PrepareDirectory(Path.GetDirectoryName(full)!, createIfMissing);
            return new FileInfo(full);
        }

        /// <summary>
        /// Invalid throws; Private and RestrictedInheritance stand as they are; the two legacy
        /// layouts are replaced by the private layout.
        /// </summary>
        private static void Secure(FileSystemInfo item)
        {
            const AccessControlSections sections = AccessControlSections.Owner | AccessControlSections.Access;
            var directory = item is DirectoryInfo;
            FileSystemSecurity security = item is DirectoryInfo folder ? folder.GetAccessControl(sections) : ((FileInfo)item).GetAccessControl(sections);
            var current = WindowsIdentity.GetCurrent().User?.Value ?? string.Empty;
            var owner = security.GetOwner(typeof(SecurityIdentifier))?.Value ?? string.Empty;
            var dacl = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0).DiscretionaryAcl;
            var grants = (dacl?.Cast<GenericAce>() ?? []).Select(ace => ace is KnownAce known
                ? new PrivateStateGrant(known.SecurityIdentifier.Value, known.AccessMask, (byte)ace.AceFlags, (byte)ace.AceType)
                : new PrivateStateGrant(string.Empty, 0, (byte)ace.AceFlags, (byte)ace.AceType)).ToList();
            switch (PrivateStatePolicy.Classify(owner, current, security.AreAccessRulesProtected, directory, grants))
            {
                case PrivateStateAclKind.Private:
                case PrivateStateAclKind.RestrictedInheritance:
                    return;
                case PrivateStateAclKind.ProtectedLegacy:
                case PrivateStateAclKind.ApplicationLegacyInheritance:
                    if (item is DirectoryInfo target) target.SetAccessControl(PrivateLayout(new DirectorySecurity(), true));
                    else ((FileInfo)item).SetAccessControl(PrivateLayout(new FileSecurity(), false));
                    return;
                default:
                    throw new PrivateStateCorruptException();
            }
        }

        /// <summary>
        /// Owner the current user, a protected DACL, and full control for the current user and
        /// SYSTEM (once when the current user is SYSTEM); folders pass the grants on to their
        /// contents.
        /// </summary>
        private static T PrivateLayout<T>(T security, bool directory) where T : FileSystemSecurity
        {
            var current = WindowsIdentity.GetCurrent().User ?? throw new PrivateStateCorruptException();
            var system = new SecurityIdentifier(PrivateStatePolicy.SystemSid);
            security.SetOwner(current);
            security.SetAccessRuleProtection(true, false);
            var inheritance = directory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
            foreach (var sid in current == system ? new[] { current } : new[] { current, system })
                security.AddAccessRule(new FileSystemAccessRule(
                    sid, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
            return security;
        }
    }
}
