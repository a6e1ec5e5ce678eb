/*
 * Ties a process's lifetime to a Windows job object and checks which executable launched the
 * current process. ProcessJob creates the job, sets its limits and adds the process, so that
 * disposing it ends that process. NativeSecurity finds the parent process id from a process
 * snapshot and resolves the parent's image path. It accepts only fixed executables beside the
 * current one or in its runtime folder. In release builds, both binaries must also carry trusted
 * signatures with byte-identical signer subjects, the same check applied to update installers. Any
 * rejection is thrown as an exception rather than returned.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using SyriVio.Common.Windows;
using Microsoft.Win32.SafeHandles;

namespace SyriVio.Windows;

/// <summary>Assigns a process to a Job Object that kills it when the job is closed.</summary>
internal sealed class ProcessJob : IDisposable
{
    /// <summary>
    /// Job handle; zero after Dispose or when creation failed, which is how Dispose knows there is
    /// nothing to close.
    /// </summary>
    private nint _handle;

    internal ProcessJob(Process process)
    {
        _handle = NativeMethods.CreateJobObject(IntPtr.Zero, null);
        // CreateJobObject returns zero on failure; the null name makes the job unnamed.
        if (_handle == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            NativeMethods.JobObjectExtendedLimitInformation information = new()
            {
                BasicLimitInformation = new NativeMethods.JobObjectBasicLimitInformation
                {
                    // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE | JOB_OBJECT_LIMIT_BREAKAWAY_OK
                    LimitFlags = 0x2000 | 0x800
                }
            };

            // SetInformationJobObject takes a raw pointer plus exact byte length, so the managed
            // struct is marshalled into freshly allocated unmanaged memory.
            int length = Marshal.SizeOf<NativeMethods.JobObjectExtendedLimitInformation>();
            nint buffer = Marshal.AllocHGlobal(length);
            try
            {
                // false because the new buffer holds no earlier structure whose contents would
                // need releasing.
                Marshal.StructureToPtr(information, buffer, false);
                if (!NativeMethods.SetInformationJobObject(
                        _handle,
                        NativeMethods.JobObjectExtendedLimitInformationClass,
                        buffer,
                        (uint)length))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // Freed whether or not SetInformationJobObject succeeded.
                Marshal.FreeHGlobal(buffer);
            }

            // Limits are set before assignment, so the process never sits in the job without
            // kill-on-close.
            if (!NativeMethods.AssignProcessToJobObject(_handle, process.Handle))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        catch
        {
            // A throwing constructor returns no object for the caller to dispose, so the job
            // handle is closed here before rethrowing.
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Exchange swaps in zero atomically, so repeated or concurrent calls close the handle at
        // most once; closing the job's last handle is what kill-on-close acts on.
        nint handle = Interlocked.Exchange(ref _handle, IntPtr.Zero);
        if (handle != IntPtr.Zero)
        {
            NativeMethods.CloseHandle(handle);
        }
        GC.SuppressFinalize(this);
    }
}

internal static class NativeSecurity
{
    internal static int ParentProcessId()
    {
        uint processId = (uint)Environment.ProcessId;
        // The entry's Size field must hold the structure size before Process32First accepts it.
        NativeMethods.ProcessEntry32 entry = new()
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.ProcessEntry32>()
        };
        nint snapshot = NativeMethods.CreateToolhelp32Snapshot(
            NativeMethods.TH32CS_SNAPPROCESS,
            0);
        // Toolhelp reports failure with INVALID_HANDLE_VALUE, not zero.
        if (snapshot == NativeMethods.InvalidHandleValue)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            if (!NativeMethods.Process32First(snapshot, ref entry))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            do
            {
                // Linear scan of every process in the snapshot until the entry for this process
                // appears.
                if (entry.ProcessId == processId)
                {
                    // checked throws OverflowException for an id above int.MaxValue instead of
                    // wrapping to a negative id.
                    return checked((int)entry.ParentProcessId);
                }
                // Keeps Size at the structure size for the next Process32Next call.
                entry.Size = (uint)Marshal.SizeOf<NativeMethods.ProcessEntry32>();
            }
            while (NativeMethods.Process32Next(snapshot, ref entry));
        }
        finally
        {
            // Runs on return and on throw, so the snapshot handle is released either way.
            NativeMethods.CloseHandle(snapshot);
        }

        // Reached when the snapshot lists no entry for the current process id.
        throw new InvalidOperationException(AppLocalization.Get("native-windows.native-security-cs.7c88445a676ee134", "The parent process is unavailable."));
    }

    internal static string ProcessImagePath(int processId)
    {
        using Process process = Process.GetProcessById(processId);
        // MainModule can be null; that is turned into an exception rather than an empty path.
        string path = process.MainModule?.FileName ??
            throw new InvalidOperationException(AppLocalization.Get("native-windows.native-security-cs.f34ed3fe7bb570d9", "The parent image is unavailable."));
        // Normalized so it compares directly with the other GetFullPath results.
        return Path.GetFullPath(path);
    }

    internal static void AuthorizeDeviceSignerCaller()
    {
        string executable = Path.GetFullPath(Environment.ProcessPath ??
            throw new InvalidOperationException(AppLocalization.Get("native-windows.native-security-cs.356488d0a038870b", "The device signer path is unavailable.")));
        string root = Path.GetDirectoryName(executable) ??
            throw new InvalidOperationException(AppLocalization.Get("native-windows.native-security-cs.47c3a05fd9d560b8", "The application root is unavailable."));
        // With the executable at C:\App\host.exe, root is C:\App and the accepted service is
        // C:\App\runtime\syrivio-service.exe.
        string expectedService = Path.GetFullPath(Path.Combine(
            root,
            "runtime",
            "syrivio-service.exe"));
        string parent = ProcessImagePath(ParentProcessId());
        // The parent must be this same executable or that service; case is ignored.
        bool authorized = string.Equals(parent, executable, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(parent, expectedService, StringComparison.OrdinalIgnoreCase);
        // Even a matching path is rejected if the parent file or any folder up to root is a
        // reparse point.
        if (!authorized || HasReparsePoint(parent, root))
        {
            throw new UnauthorizedAccessException(AppLocalization.Get("native-windows.native-security-cs.bed19a2b25553cd6", "The installation signer caller was rejected."));
        }
        // Non-release builds stop after the path checks; publisher comparison needs signed
        // binaries.
        if (!BuildSecurity.ReleaseMode)
        {
            return;
        }

        string currentPublisher = VerifiedPublisher(executable);
        string parentPublisher = VerifiedPublisher(parent);
        if (!string.Equals(currentPublisher, parentPublisher, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException(AppLocalization.Get("native-windows.native-security-cs.2bc5b5fc1e7ffdbc", "The installation signer publisher was rejected."));
        }
    }

    internal static void AuthorizeCommonComputeBrokerCaller()
    {
        string executable = Path.GetFullPath(Environment.ProcessPath ??
            throw new InvalidOperationException("common_compute_broker_path_unavailable"));
        string root = Path.GetDirectoryName(executable) ??
            throw new InvalidOperationException("common_compute_broker_root_unavailable");
        string expectedParent = Path.GetFullPath(Path.Combine(
            root,
            "runtime",
            "syrivio-swarm-agent.exe"));

        using Process parent = Process.GetProcessById(ParentProcessId());
        string parentImage = parent.MainModule?.FileName ??
            throw new InvalidOperationException("common_compute_parent_image_unavailable");
        string parentPath = Path.GetFullPath(parentImage);
        // The parent must run as the current user and match the swarm agent in the runtime folder.
        if (!CommonComputePeerIdentity.SameCurrentUser(parent) ||
            !CommonComputePeerIdentity.Matches(expectedParent, parentPath))
        {
            throw new UnauthorizedAccessException("common_compute_broker_caller_rejected");
        }
        if (!BuildSecurity.ReleaseMode)
        {
            return;
        }

        string currentPublisher = VerifiedPublisher(executable);
        string parentPublisher = VerifiedPublisher(parentPath);
        if (!string.Equals(currentPublisher, parentPublisher, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("common_compute_broker_publisher_rejected");
        }
    }

    internal static void VerifyUpdateInstaller(string installerPath)
    {
        // Without release mode any installer passes.
        if (!BuildSecurity.ReleaseMode)
        {
            return;
        }

        string hostPublisher = VerifiedPublisher(Path.GetFullPath(
            Environment.ProcessPath ?? throw new InvalidOperationException(AppLocalization.Get("native-windows.native-security-cs.687e38750c46344f", "The native host path is unavailable."))));
        // Both host and installer must have trusted signatures and identical signer subjects, or
        // an exception is thrown.
        string installerPublisher = VerifiedPublisher(Path.GetFullPath(installerPath));
        if (!string.Equals(
                hostPublisher,
                installerPublisher,
                StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException(AppLocalization.Get("updater-windows.native-security-cs.51e2f2053260274a", "The update installer publisher is invalid."));
        }
    }

    /// <summary>
    /// For C:\App\runtime\x.exe with root C:\App, it checks x.exe, C:\App\runtime, then C:\App, and
    /// returns false at the match. A path outside root climbs past the drive and returns true.
    /// </summary>
    private static bool HasReparsePoint(string path, string root)
    {
        FileInfo file = new(path);
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            return true;
        }

        DirectoryInfo? directory = file.Directory;
        // Trailing separators are trimmed so C:\App\ and C:\App compare equal.
        string rootFullPath = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar);
        while (directory is not null)
        {
            // The root itself is tested for a reparse point before the equality check ends the
            // walk.
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }
            if (string.Equals(
                    directory.FullName.TrimEnd(Path.DirectorySeparatorChar),
                    rootFullPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            directory = directory.Parent;
        }
        // The walk ran out of parents without meeting root, so the path is treated as outside it.
        return true;
    }

    private static string VerifiedPublisher(string path)
    {
        // Any outcome other than Trusted from the embedded-signature check rejects the file.
        if (NativeMethods.VerifyEmbeddedSignature(path) !=
            NativeMethods.TrustOutcome.Trusted)
        {
            throw new UnauthorizedAccessException(AppLocalization.Get("native-windows.native-security-cs.6c1fb1232522ca5c", "An application signature is invalid."));
        }

        using X509Certificate2 certificate = new(
            X509Certificate.CreateFromSignedFile(path));
        // Hex of the DER-encoded subject name, so two files match only when their signer subjects
        // encode to identical bytes.
        return Convert.ToHexString(certificate.SubjectName.RawData);
    }
}
