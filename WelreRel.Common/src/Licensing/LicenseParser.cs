/*
 * Decides whether a license name and key pair is NotFound, Invalid, Valid or OutOfDate.
 * GetLicenseStatus checks that both values are present, checks a blocked name prefix and the key
 * length, and reads the version from the key's first two characters. It then verifies two
 * GetCheckSum results: one over the key alone and one over the normalised name joined to the key.
 * Only then is the generation date derived and compared, plus the validity period, with the server
 * build date. Keys reach the log only through MaskLicenseKey.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using WelreRel.Common.Entities;
using WelreRel.Common.Helpers;

namespace WelreRel.Common.Licensing
{
    public sealed class LicenseParser
    {
        /// <summary>
        /// The number of months after the generation date during which a key counts as Valid.
        /// GetLicenseStatus adds it with AddMonths.
        /// </summary>
        public const int LICENSE_VALIDITY_PERIOD = 15;

        /// <summary>
        /// Will return the status of the license.
        /// </summary>
        public static LicenseStatus GetLicenseStatus(LicenseDataContainer licenseData, string licenseNamePrefixBlocked, DateTime? serverBuildDate)
        {
            string testCheckSum;
            string currentCheckSum;
            string toBeTestedDataString;
            
            DateTime generationDate = DateTime.MinValue;
            
            //Check for null values.
            if (licenseData.Name == null || licenseData.Name.Equals(string.Empty) ||
                licenseData.Key == null || licenseData.Key.Equals(string.Empty))
                return LicenseStatus.NotFound;

            // Exceptions from anything below, such as Substring, Int32.Parse or the DateTime
            // constructor in GetGenerationDate, are caught, logged and reported as Invalid.
            try
            {
                //Get the two parameters from the string.
                string licenseName = licenseData.Name;
                string licenseKey = licenseData.Key;

                //Sanitize license name (removes error originating from incorrectly entered data, 
                //very useful when dealing with regular customers).
                licenseName = licenseName.Trim();
                // The name is trimmed and lowercased before the prefix test and the step 2
                // checksum, so ' Name ' and 'name' match the same key. The blocked prefix is
                // compared against this lowercased form.
                licenseName = licenseName.ToLower();

                //Check for blocked prefix.
                if (licenseName != null && licenseNamePrefixBlocked != null && licenseName.StartsWith(licenseNamePrefixBlocked))
                    return LicenseStatus.Invalid;

                //Confirm license length
                if (licenseKey == null || licenseKey.Length != 29)
                {
                    LogHelper.Logger.LogWarning("Common - Licensing", string.Format("License key {0} is of wrong length.", MaskLicenseKey(licenseKey)));
                    
                    //Wrong length.
                    return LicenseStatus.Invalid;
                }

                // A length of 29 is already guaranteed here, so the two-character Substring in
                // GetLicenseKeyVersion stays within the key.
                int version = GetLicenseKeyVersion(licenseKey);

                switch (version)
                {
                    case 1:
                        //Everything OK.
                        break;
                    case 2:
                        //Everything OK.
                        break;
                    default:
                        LogHelper.Logger.LogWarning("Common - Licensing", string.Format("Unsupported version in license key {0}.", MaskLicenseKey(licenseKey)));
                        //Unsupported version.
                        return LicenseStatus.Invalid;
                }

                //First check the key.
                currentCheckSum = licenseKey.Substring(20, 4);
                // Step 1: characters 0–18 are checksummed and must equal the four characters at
                // 20–23. Position 19 is in neither range.
                toBeTestedDataString = licenseKey.Substring(0, 19);
                testCheckSum = GetCheckSum(toBeTestedDataString);

                if (!currentCheckSum.Equals(testCheckSum))
                {
                    LogHelper.Logger.LogWarning("Common - Licensing", string.Format("Checksum failed in step 1 for license key {0}.", MaskLicenseKey(licenseKey)));

                    //Wrong checksum in first step.
                    return LicenseStatus.Invalid;
                }

                //Do the customer name and key.
                currentCheckSum = licenseKey.Substring(25, 4);
                // Step 2 ties the key to the name. It checksums the lowercased name, a dash and
                // key characters 0–23, which already include the step 1 checksum, and compares the
                // result with characters 25–28. GetCheckSum strips dashes first, so 'a-b' and 'ab'
                // give the same sum.
                toBeTestedDataString = licenseName.ToLower() + "-" + licenseKey.Substring(0, 24);
                testCheckSum = GetCheckSum(toBeTestedDataString);

                if (!currentCheckSum.Equals(testCheckSum))
                {
                    LogHelper.Logger.LogWarning("Common - Licensing", string.Format("Checksum failed in step 2 for license key {0}.", MaskLicenseKey(licenseKey)));

                    //Wrong checksum in second step.
                    return LicenseStatus.Invalid;
                }

                generationDate = GetGenerationDate(licenseKey, version);

                // A missing build date skips the age check. Otherwise the test is strict: for a
                // key generated on the first of a month, a build date exactly 15 months later
                // already gives OutOfDate.
                if (!serverBuildDate.HasValue || 
                    (generationDate.AddMonths(LICENSE_VALIDITY_PERIOD) > serverBuildDate.Value))
                    return LicenseStatus.Valid;
                else
                    return LicenseStatus.OutOfDate;
            }
            catch (Exception ex)
            {
                LogHelper.Logger.LogError("Common - Licensing", string.Format("Failed to get license status for license data {0} and {1}. License is considered invalid. Error: {2}", licenseData.Name, MaskLicenseKey(licenseData.Key), LogHelper.BuildExceptionString(ex)));

                return LicenseStatus.Invalid;
            }
        }

        /// <summary>
        /// Will attempt to parse the license key version from a license key string.
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <returns></returns>
        public static int GetLicenseKeyVersion(string licenseKey)
        {
            int version = -1;

            // Returns 0 when the first two characters are not an integer, because TryParse sets
            // its out value to zero on failure. For example, '01' gives 1. A key that is null or
            // shorter than two characters makes Substring throw.
            if (Int32.TryParse(licenseKey.Substring(0, 2), out version))
            {
                if(LogHelper.DebugLogging)
                {
                    LogHelper.Logger.LogDebug("Common - Licensing", string.Format("Parsed version to {0} for key {1}.", version, MaskLicenseKey(licenseKey)));
                }
            }
            else
            {
                LogHelper.Logger.LogWarning("Common - Licensing", string.Format("Failed to parse version for license key {0}.", MaskLicenseKey(licenseKey)));
            }

            return version;
        }

        public static DateTime GetGenerationDate(string licenseKey, int licenseKeyVersion)
        {
            DateTime retVal;

            switch (licenseKeyVersion)
            {
                case 1:
                    //Version one does not have a generation date. Assume the original date March the 2010.
                    retVal = new DateTime(2010, 3, 1);
                    break;
                case 2:
                    // Version 2 keys hold a two-digit year at positions 6–7, read as 2000 plus its
                    // value, and a month at 16–17. The day is always 1. Non-digits make
                    // Int32.Parse throw, and a month outside 1–12 makes the DateTime constructor
                    // throw.
                    int year = 2000 + Int32.Parse(licenseKey.Substring(6, 2));
                    int month = Int32.Parse(licenseKey.Substring(16, 2));

                    retVal = new DateTime(year, month, 1);
                    break;
                default:
                    // GetLicenseStatus rejects unknown versions before it gets here.
                    retVal = DateTime.MinValue;
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Calculates the checksum based on a license key.
        /// </summary>
        private static string GetCheckSum(string licenseKey)
        {
            try
            {
                ushort key0;
                ushort key1;
                ushort key2;
                uint sum = 0;

                key0 = 54645;
                key1 = 35795;
                key2 = 33333;

                //Remove all dashes
                licenseKey = Regex.Replace(licenseKey, "-", "");

                for (int i = 0; i < licenseKey.Length; i++)
                {
                    // The cast to byte keeps only the low 8 bits of each character.
                    byte data = (byte)licenseKey[i];
                    // Because >> binds more tightly than ^, the character is XORed with the high
                    // byte of key0. For a first character 'A' (65), key0 >> 8 is 213, and 65 ^ 213
                    // is 148.
                    byte cipher = (byte)(data ^ key0 >> 8);
                    // key0 moves on from each cipher byte, and the ushort cast wraps it to 16
                    // bits, so every byte depends on all the bytes before it.
                    key0 = (ushort)((cipher + key0) * key1 + key2);
                    sum += cipher;
                }

                // The sum is written in decimal with at least four digits, so 812 becomes '0812',
                // to match the four checksum characters in the key.
                return sum.ToString("0000");
            }
            catch
            {
                // 'error' has five characters, so it never equals the four-character slice it is
                // compared with, and the key ends up Invalid.
                return "error";
            }
        }

        /// <summary>
        /// Returns a form of the license key that is safe to write to the log.
        /// </summary>
        private static string MaskLicenseKey(string licenseKey)
        {
            if (String.IsNullOrEmpty(licenseKey))
                return "N/A";

            // Only the first two characters, the version digits, are kept. A key of one or two
            // characters is shown as '***' alone.
            return licenseKey.Length > 2 ? licenseKey.Substring(0, 2) + "***" : "***";
        }
    }
}
