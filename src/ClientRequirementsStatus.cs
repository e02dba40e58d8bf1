/*
 * Result types for the requirements check: a snapshot of detected runtime and OS facts, and the
 * exit code of a Visual C++ install together with whether that code signals a needed restart.
 */
using System;

namespace JalraTec
{
    public sealed class ClientRequirementsStatus
    {
        public bool IsVisualCppInstalled { get; internal set; }
        public string VisualCppVersion { get; internal set; }
        public bool IsDotNet48Installed { get; internal set; }
        public bool Is64BitOperatingSystem { get; internal set; }
        public bool IsSupportedWindowsVersion { get; internal set; }
        public Version WindowsVersion { get; internal set; }
    }

    public sealed class VisualCppInstallResult
    {
        public int ExitCode { get; internal set; }
        public bool RestartRequired { get { return ExitCode == 3010 || ExitCode == 1641; } }
    }
}
