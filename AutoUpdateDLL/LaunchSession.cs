using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace AutoUpdateDLL
{
    /// <summary>
    /// Starts the Updater from the Windows service in the session of the user at the console, so
    /// the update and the restarted client are seen there
    /// </summary>
    public static class LaunchSession
    {
        private const uint CREATE_NEW_CONSOLE = 0x00000010;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Starts Updater.exe (beside this program) with the given arguments; false when it could not be started
        /// </summary>
        public static bool CreateProcessInConsoleSession(string arguments)
        {
            string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");

            // No console sessions but on Windows: there the Updater is started as is
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return Process.Start(updater, arguments) != null;

            IntPtr token;
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token))
                return false;

            try
            {
                var startupInfo = new STARTUPINFO { lpDesktop = @"winsta0\default" };
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                PROCESS_INFORMATION processInformation;

                if (!CreateProcessAsUser(token, updater, "\"" + updater + "\" " + arguments, IntPtr.Zero, IntPtr.Zero, false,
                                         CREATE_NEW_CONSOLE, IntPtr.Zero, Path.GetDirectoryName(updater), ref startupInfo, out processInformation))
                    return false;

                CloseHandle(processInformation.hThread);
                CloseHandle(processInformation.hProcess);
                return true;
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
