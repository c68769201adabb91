/*
 * Stores the login session for the current Windows user as JSON encrypted with DPAPI under the
 * roaming application data folder, one file per account SID. Load and Save both swallow errors, so
 * a missing, corrupt or unreadable file just yields no session.
 */
using ObreVia.Core.API;
using Newtonsoft.Json;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ObreVia.UI.Helpers
{
    public class WinSession : ISession
    {
        private static string _sessionsFolderPath;

        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string TFASecret { get; set; }

        /// <summary>
        /// Runs once before the class is first used, so the folder exists before SessionPath builds
        /// a file path in it.
        /// </summary>
        static WinSession()
        {
            _sessionsFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rennono", "Fusion");

            if (!Directory.Exists(_sessionsFolderPath))
            {
                Directory.CreateDirectory(_sessionsFolderPath);
            }
        }

        private static string SessionPath()
        {
            var windowsUserSID = WindowsIdentity.GetCurrent()?.User?.Value;
            // The SID names the file, so each Windows account has its own. When no SID is
            // available, every such case shares the name "unknown".
            return Path.Combine(_sessionsFolderPath, windowsUserSID?? "unknown");
        }

        public static ISession? Load()
        {
            try
            {
                var path = SessionPath();
                if (File.Exists(path))
                {
                    var plainBytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                    var plainText = Encoding.UTF8.GetString(plainBytes);
                    return JsonConvert.DeserializeObject<WinSession>(plainText);
                }
            }
            catch
            {

            }
            return null;
        }

        public void Save()
        {
            try
            {
                var path = SessionPath();
                if(File.Exists(path))
                    File.Delete(path);
                // The whole object is serialized, Password and TFASecret included. CurrentUser
                // scope means only the same Windows account can unprotect the file in Load.
                var plainBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
                var protectedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(path, protectedBytes);
            }
            catch
            {

            }
        }
    }
}
