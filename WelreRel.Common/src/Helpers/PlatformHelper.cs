using System;
using Microsoft.Win32;

namespace WelreRel.Common.Helpers
{
    #region PlatformHelper
    public static class PlatformHelper
    {
        #region Static Methods

        /// <summary>
        /// Gets the platform on which this method is executed.
        /// </summary>
        /// <returns><see cref="OSPlatform.Windows"/> if this method is executed on a Windows platform,
        ///  <see cref="OSPlatform.Linux"/> if this method is executed on a Linux platform.</returns>
        public static OSPlatform GetPlatform()
        {
            // PlatformID values 4 and 128 are both treated as Unix; every other value counts as
            // Windows, Mac included.
            int platform = (int)Environment.OSVersion.Platform;

            // Check if it's Unix...
            if ((platform == 4) || (platform == 128))
            {
                return OSPlatform.Linux;
            }
            else // ... it's Windows
            {
                return OSPlatform.Windows;
            }
        }
        /// <summary>
        /// The result is X64 only when this registry key exists; the key being absent also yields
        /// X32, even on 64-bit Windows.
        /// </summary>
        public static OSType GetTypeOfOS()
        {
            try
            {
                // Create a new variable which holds the architecture type ("32" or "64").
                OSType osType;

                // Open the Telldus software registry key
                RegistryKey myKey = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Telldus", false);

                // If the registry key was discovered
                if (myKey != null)
                {
                    // Set the architecture type to "64"
                    osType = OSType.X64;

                    // Close the registry
                    myKey.Close();
                    myKey = null;
                }
                else // Set the architecture type to "32"
                    osType = OSType.X32;

                return osType;
            }
            catch
            {
                // A registry access failure, such as missing rights or having no registry at all,
                // is reported as Unknown.
                return OSType.Unknown;
            }
        }

        public static string GetOSString()
        {
            OSPlatform ost = GetPlatform();

            // The architecture is only checked on Windows, because GetTypeOfOS reads the registry.
            if (ost == OSPlatform.Windows)
            {
                OSType typeOfPlatform = GetTypeOfOS();
                return ost.ToString() + " (" + typeOfPlatform.ToString() + ")";
            }
            else
            {
                return ost.ToString();
            }
        }
        #endregion
    } 
    #endregion
}
