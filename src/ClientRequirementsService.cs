/*
 * Checks whether the machine meets the game client's runtime needs and can install the x64 Visual
 * C++ redistributable. GetStatus reads the registry for the Visual C++ runtime and .NET Framework,
 * and asks ntdll for the real Windows version. DownloadAndInstallVisualCppX64 fetches the
 * installer over HTTPS, follows redirects only to allowed hosts and caps its size. It then
 * requires a Microsoft publisher name and a passing WinVerifyTrust check, runs the installer
 * elevated and quiet, and deletes the file afterwards. The interop structs mirror native layouts,
 * so their field order and types must not change.
 */
using Ionic.Zip;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace JalraTec
{
    public static class ClientRequirementsService
    {
        public const string VisualCppDownloadUrl = "https://aka.ms/vs/17/release/vc_redist.x64.exe";
        /// <summary>
        /// A 100 MiB ceiling, applied both to the declared Content-Length and to the bytes actually
        /// copied.
        /// </summary>
        private const long MaxVisualCppInstallerBytes = 100 * 1024 * 1024;
        private const uint ErrorSuccess = 0;
        /// <summary>
        /// WinTrustData settings: no UI, no revocation checking, the union points at a file, and no
        /// state handle is kept after the call.
        /// </summary>
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionIgnore = 0;

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WinTrustData data);

        /// <summary>
        /// RtlGetVersion is used because Environment.OSVersion can report a lower version depending
        /// on the application manifest.
        /// </summary>
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern int RtlGetVersion(ref RtlOsVersionInfo versionInfo);

        /// <summary>
        /// dwOSVersionInfoSize is set to Marshal.SizeOf of this struct before the call so the
        /// native function knows which layout it was given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RtlOsVersionInfo
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// Pointer fields are IntPtr, so the struct sizes correctly in both 32- and 64-bit
        /// processes. cbStruct carries that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// When the struct is copied to unmanaged memory, pcwszFilePath is marshaled as a pointer
        /// to a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        public static ClientRequirementsStatus GetStatus()
        {
            string version;
            Version windowsVersion = GetWindowsVersion();
            bool is64Bit = Environment.Is64BitOperatingSystem;
            // Requires a 64-bit OS that is either major version 11 or higher, or 10 with build
            // 17763 or later. For example, 10.0.19045 passes, 10.0.17134 fails, and a null version
            // fails.
            bool supportedWindows = is64Bit && windowsVersion != null && (windowsVersion.Major > 10 || (windowsVersion.Major == 10 && windowsVersion.Build >= 17763));
            // Object initializers run in order, so the out variable is assigned before
            // VisualCppVersion reads it.
            return new ClientRequirementsStatus
            {
                IsVisualCppInstalled = TryGetVisualCppVersion(out version),
                VisualCppVersion = version,
                IsDotNet48Installed = IsDotNet48Installed(),
                Is64BitOperatingSystem = is64Bit,
                IsSupportedWindowsVersion = supportedWindows,
                WindowsVersion = windowsVersion
            };
        }

        public static bool IsAllowedVisualCppDownloadUri(Uri uri)
        {
            // Only HTTPS is accepted. On the short-link host the path must match exactly; on the
            // download host any path ending in the installer name is allowed. Path checks ignore
            // case.
            if (uri == null || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            string host = uri.Host.ToLowerInvariant();
            string path = uri.AbsolutePath;
            return (host == "aka.ms" && string.Equals(path, "/vs/17/release/vc_redist.x64.exe", StringComparison.OrdinalIgnoreCase)) ||
                   (host == "download.visualstudio.microsoft.com" && path.EndsWith("/vc_redist.x64.exe", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Throws on a download, signature or start failure, and on any nonzero exit code other
        /// than the two codes RestartRequired recognizes. Once the installer is downloaded, it is
        /// deleted in every case.
        /// </summary>
        public static VisualCppInstallResult DownloadAndInstallVisualCppX64()
        {
            string installerPath = DownloadVisualCppInstaller();
            try
            {
                // Verb "runas" with UseShellExecute asks Windows for elevation. If the user
                // declines the prompt, Process.Start throws and the finally block still removes
                // the file.
                var psi = new ProcessStartInfo(installerPath, "/install /quiet /norestart")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (var process = Process.Start(psi))
                {
                    if (process == null)
                        throw new InvalidOperationException("Could not start the Microsoft Visual C++ installer.");
                    // Blocks the calling thread until the installer exits, so callers on the UI
                    // thread freeze the window for the whole install.
                    process.WaitForExit();
                    var result = new VisualCppInstallResult { ExitCode = process.ExitCode };
                    if (result.ExitCode != 0 && !result.RestartRequired)
                        throw new InvalidOperationException($"Microsoft Visual C++ installer finished with code {result.ExitCode}.");
                    return result;
                }
            }
            finally
            {
                TryDeleteFile(installerPath);
            }
        }

        private static string DownloadVisualCppInstaller()
        {
            Uri currentUri = new Uri(VisualCppDownloadUrl);
            if (!IsAllowedVisualCppDownloadUri(currentUri))
                throw new InvalidOperationException("The configured Microsoft Visual C++ download URL is not allowed.");

            string cacheDir = Path.Combine(LauncherSecurity.GetDefaultCacheRoot(), "RuntimeInstallers");
            Directory.CreateDirectory(cacheDir);
            // A fresh GUID name keeps concurrent or leftover downloads from colliding, which
            // FileMode.CreateNew below relies on.
            string installerPath = Path.Combine(cacheDir, "vc_redist.x64-" + Guid.NewGuid().ToString("N") + ".exe");
            bool completed = false;
            try
            {
                // Redirects are followed manually so every hop is checked against
                // IsAllowedVisualCppDownloadUri before it is requested.
                using (var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
                using (var client = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) })
                {
                    // At most six requests are made: the first plus five followed redirects. A
                    // sixth redirect response ends the loop and throws.
                    for (int redirect = 0; redirect < 6; redirect++)
                    {
                        using (System.Net.Http.HttpResponseMessage response = client.GetAsync(currentUri, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                        {
                            if (IsRedirect(response))
                            {
                                Uri nextUri = response.Headers.Location;
                                if (nextUri == null)
                                    throw new InvalidOperationException("Microsoft Visual C++ download redirect is invalid.");
                                // A relative Location header is resolved against the URI just
                                // requested.
                                currentUri = nextUri.IsAbsoluteUri ? nextUri : new Uri(currentUri, nextUri);
                                if (!IsAllowedVisualCppDownloadUri(currentUri))
                                    throw new InvalidOperationException("Microsoft Visual C++ download redirect is not trusted.");
                                continue;
                            }

                            response.EnsureSuccessStatusCode();
                            long? contentLength = response.Content.Headers.ContentLength;
                            // A declared size of zero or above the cap is rejected before reading
                            // the body. A missing Content-Length is allowed and left to
                            // CopyWithLimit.
                            if (contentLength.HasValue && (contentLength.Value <= 0 || contentLength.Value > MaxVisualCppInstallerBytes))
                                throw new InvalidOperationException("Microsoft Visual C++ installer has an unexpected size.");

                            using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                            using (var output = new FileStream(installerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                                CopyWithLimit(input, output, MaxVisualCppInstallerBytes);

                            // The signature is checked only after both streams are disposed, so
                            // verification reads the complete, closed file.
                            VerifyMicrosoftSignature(installerPath);
                            completed = true;
                            return installerPath;
                        }
                    }
                }
                throw new InvalidOperationException("Too many Microsoft Visual C++ download redirects.");
            }
            finally
            {
                // Any exception, including a failed signature check, deletes the partial or
                // rejected file.
                if (!completed)
                    TryDeleteFile(installerPath);
            }
        }

        private static void CopyWithLimit(Stream source, Stream target, long maxBytes)
        {
            byte[] buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The count is checked before writing, so at most maxBytes ever reach the target.
                // One byte over aborts, and an empty body is rejected after the loop.
                total += read;
                if (total > maxBytes)
                    throw new InvalidOperationException("Microsoft Visual C++ installer is too large.");
                target.Write(buffer, 0, read);
            }
            if (total == 0)
                throw new InvalidOperationException("Microsoft Visual C++ installer is empty.");
        }

        private static bool IsRedirect(System.Net.Http.HttpResponseMessage response)
        {
            int code = (int)response.StatusCode;
            // All five statuses are treated alike, and the next hop is always another GET.
            return code == 301 || code == 302 || code == 303 || code == 307 || code == 308;
        }

        private static void VerifyMicrosoftSignature(string installerPath)
        {
            try
            {
                // Reads the signing certificate embedded in the file; its simple name must equal
                // the publisher string, ignoring case. WinVerifyTrust then checks that the
                // signature is valid for the file's actual contents under the system's trust
                // policy.
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(installerPath)))
                {
                    string publisher = cert.GetNameInfo(X509NameType.SimpleName, false);
                    if (!string.Equals(publisher, "Microsoft Corporation", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Microsoft Visual C++ installer signature has an unexpected publisher.");
                }

                if (!HasValidAuthenticodeSignature(installerPath))
                    throw new InvalidOperationException("Microsoft Visual C++ installer signature could not be verified.");
            }
            catch (InvalidOperationException)
            {
                // Exceptions raised here pass through unchanged. Any other exception, such as the
                // one thrown for an unsigned file, is wrapped, so callers handle a single type.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Microsoft Visual C++ installer signature could not be verified.", ex);
            }
        }

        private static bool HasValidAuthenticodeSignature(string filePath)
        {
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                pcwszFilePath = filePath
            };
            // WinTrustData holds a raw pointer to the file-info struct, so that struct must live
            // in unmanaged memory. The finally block frees it even if the call throws.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    dwUIChoice = WtdUiNone,
                    fdwRevocationChecks = WtdRevokeNone,
                    dwUnionChoice = WtdChoiceFile,
                    pFile = fileInfoPtr,
                    dwStateAction = WtdStateActionIgnore
                };
                // Only a zero status counts as valid; every other status returns false, whatever
                // its cause.
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == ErrorSuccess;
            }
            finally
            {
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        private static bool TryGetVisualCppVersion(out string version)
        {
            version = "";
            try
            {
                // The 64-bit registry view is opened explicitly, so a 32-bit process still reads
                // the x64 runtime key instead of a redirected one.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
                {
                    // Installed must convert to 1. A missing, different or non-numeric value means
                    // not installed.
                    if (key == null || !IsRegistryValueOne(key.GetValue("Installed"))) return false;
                    // If Version is absent, an empty string is reported while the runtime still
                    // counts as installed.
                    version = Convert.ToString(key.GetValue("Version")) ?? "";
                    return true;
                }
            }
            catch { return false; }
        }

        private static bool IsRegistryValueOne(object value)
        {
            try { return Convert.ToInt32(value) == 1; } catch { return false; }
        }

        private static bool IsDotNet48Installed()
        {
            try
            {
                // A missing Release value defaults to 0, which fails the minimum of 528040. A
                // missing key also returns false.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    return key != null && Convert.ToInt32(key.GetValue("Release", 0)) >= 528040;
            }
            catch { return false; }
        }

        private static Version GetWindowsVersion()
        {
            try
            {
                var info = new RtlOsVersionInfo { dwOSVersionInfoSize = Marshal.SizeOf(typeof(RtlOsVersionInfo)) };
                // A zero status means success. Any other status, or an exception from the native
                // call, falls back to the managed OSVersion.
                if (RtlGetVersion(ref info) == 0)
                    return new Version(info.dwMajorVersion, info.dwMinorVersion, info.dwBuildNumber);
            }
            catch { }
            return Environment.OSVersion.Version;
        }

        private static void TryDeleteFile(string path)
        {
            // Swallows every error, because this runs in finally blocks where throwing would hide
            // the original exception.
            try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
