/*
 * Opens a url in the system's browser and grants the Everyone group full control of a file or a
 * directory. On Unix the url is handed to xdg-open, which is started directly and not through the
 * shell. Elsewhere Process.Start passes the url to the shell. Both permission helpers read the
 * path's current ACL, add one Allow rule for the world SID and write the ACL back. Where the
 * platform has no ACL support, the PlatformNotSupportedException is logged at Verbose level and
 * swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Com.HP.App.HPTools.HPDebug;

namespace Com.HP.App.HPTools
{
    /// <summary>
    /// Operating system helpers: the default browser and file permissions.
    /// </summary>
    public static class OSUtils
    {
        #region Public Methods

        /// <summary>
        /// Opens the url in the default browser; on Unix through xdg-open.
        /// </summary>
        public static void LaunchDefaultBrowser(string url)
        {
            // Linux and other Unix-like systems report PlatformID.Unix here.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("xdg-open", url);
                // With UseShellExecute off, xdg-open runs as an executable and receives the url as
                // its only argument.
                startInfo.UseShellExecute = false;
                Process.Start(startInfo);
            }
            else
            {
                // Process.Start(string) goes through the shell, which opens the url with whatever
                // handler is registered for its scheme.
                Process.Start(url);
            }
        }

        /// <summary>
        /// Gives Everyone full control of the file.
        /// </summary>
        public static void SetEveryoneFullAccessFileSecurity(string path)
        {
            try
            {
                FileSecurity security = File.GetAccessControl(path);
                // AddAccessRule merges the rule into the ACL in memory; nothing changes on disk
                // until SetAccessControl writes it back.
                security.AddAccessRule(new FileSystemAccessRule(Everyone(), FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(path, security);
            }
            catch (PlatformNotSupportedException e)
            {
                // Only PlatformNotSupportedException is caught, so errors such as a missing path
                // or denied access reach the caller.
                DebugOutput.WriteLine("SetEveryoneFullAccessFileSecurity :: {0} : {1}", VerbosityLevel.Verbose, path, e.Message);
            }
        }

        /// <summary>
        /// Gives Everyone full control of the directory, inherited by what it holds.
        /// </summary>
        public static void SetEveryoneFullAccessDirectorySecurity(string path)
        {
            try
            {
                DirectorySecurity security = Directory.GetAccessControl(path);
                // ContainerInherit and ObjectInherit with PropagationFlags.None make the rule
                // apply to the directory, its subdirectories and its files, including ones created
                // later.
                security.AddAccessRule(new FileSystemAccessRule(Everyone(), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(path, security);
            }
            catch (PlatformNotSupportedException e)
            {
                DebugOutput.WriteLine("SetEveryoneFullAccessDirectorySecurity :: {0} : {1}", VerbosityLevel.Verbose, path, e.Message);
            }
        }

        #endregion

        #region Private Methods

        private static SecurityIdentifier Everyone()
        {
            // WorldSid is the well-known Everyone group; the domain SID is null because that group
            // is not domain-relative.
            return new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        }

        #endregion
    }
}
