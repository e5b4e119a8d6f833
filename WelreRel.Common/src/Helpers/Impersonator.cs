using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace WelreRel.Common.Helpers
{
    /// <summary>
    /// Runs the code inside a using block as another Windows account. On Windows the account is
    /// logged on and impersonated until Dispose; other platforms have no such logon, so there the
    /// code runs as the process's own user and a warning says so.
    /// </summary>
    public sealed class Impersonator : IDisposable
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        private IntPtr _token = IntPtr.Zero;
        private WindowsImpersonationContext _context;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public Impersonator(string user, string domain, string password)
        {
            if (PlatformHelper.GetPlatform() != OSPlatform.Windows)
            {
                LogHelper.Logger.LogWarning("Common - Impersonation", String.Format("Impersonation of {0}\\{1} is not available on this platform. Running as the process's own user.", domain, user));
                return;
            }

            if (!LogonUser(user, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out _token))
                throw new UnauthorizedAccessException(String.Format("Logon of {0}\\{1} failed with error {2}.", domain, user, Marshal.GetLastWin32Error()));

            _context = new WindowsIdentity(_token).Impersonate();
        }

        public void Dispose()
        {
            if (_context != null)
                _context.Undo();
            if (_token != IntPtr.Zero)
                CloseHandle(_token);
            _context = null;
            _token = IntPtr.Zero;
        }
    }
}
