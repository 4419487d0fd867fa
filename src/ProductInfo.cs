/*
 * Answers three yes/no questions about the local machine. Each property first asks the nested
 * FeatureByteInfo, which reads the SMBIOS registry data once and keeps a string of two-character
 * codes. Only when that string is null or empty does a property fall back to a flag file, an
 * environment variable, or a value read from an INI-style file located through a registry value.
 * Errors in the fallback readers yield an empty string, so a failed lookup counts as false rather
 * than throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace ProductConfig
{
    public class ProductInfo
    {
        /// <summary>
        /// Built by the field initialiser, so the registry is read once per ProductInfo instance,
        /// and later changes to the SMBIOS data are not seen by that instance.
        /// </summary>
        FeatureByteInfo _featureByteInfo = new FeatureByteInfo();

        public bool IsMicrosoftSignature
        {
            get
            {
                // The feature-byte answer wins whenever the string exists, even when it says
                // false; the flag file is consulted only on machines without one.
                if (_featureByteInfo.FeatureByteIsAvailable())
                    return _featureByteInfo.IsMicrosoftSignature;
                // Revert to using the OEM flag for now - where there is no FeatureByte
                return File.Exists(@"C:\SYSTEM.SAV\FLAGS\mssign.flg");
            }
        }

        public bool IsPremiumProduct
        {
            get
            {
                if (_featureByteInfo.FeatureByteIsAvailable())
                    return _featureByteInfo.IsPremiumProduct;

                // Don't remove this line, the environment variable value can be set 
                // to enable testing for premium support.
                string seg = Environment.GetEnvironmentVariable("SEG.PRM") ?? "0";
                // Only the exact string "1" enables it; an unset variable becomes "0", and any
                // other value counts as false.
                if (seg == "1") return true;
                return false;
            }
        }

        public bool IsTouchSmartProduct
        {
            get
            {
                if (_featureByteInfo.FeatureByteIsAvailable())
                    return _featureByteInfo.IsTouchSmartProduct;
                string plt = Environment.ExpandEnvironmentVariables("%PLT.TOU%") ?? "0";
                if (plt == "1") return true;
                // Last resort: the sub-brand read by getPCSUBBRANDForCPC is compared without
                // regard to case, so an empty result from a missing key or file gives false.
                return (getPCSUBBRANDForCPC().ToLower() == "crossfire");
            }
        }

        private string getPCSUBBRANDForCPC()
        {
            String pcsubBrand = "";
            try
            {
                // Opened read-only under the default user hive; its RStonePost value is taken as
                // the path of the file to scan.
                var HPQwarePathKey = Registry.Users.OpenSubKey(@".DEFAULT\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders\IXVEVO\HPQware", false);
                if (HPQwarePathKey != null)
                {
                    string RStonePost = Convert.ToString(HPQwarePathKey.GetValue("RStonePost", ""));
                    //Get the PCSUBBRAND value
                    pcsubBrand = getINIValue(RStonePost, "PCSUBBRAND=");
                    HPQwarePathKey.Close();

                }
            }
            catch (Exception)
            {
            }
            return pcsubBrand;
        }

        /// <summary>
        /// Searches the whole file text for searchStr without regard to case and returns what
        /// follows it up to the next carriage return. Example: for "PCSUBBRAND=Crossfire\r\n" the
        /// match is at 0, the key is 11 characters and \r is at 20, so Substring(11, 9) gives
        /// "Crossfire". Returns "" if the file is missing, the key is absent, no \r follows the
        /// key, or reading fails.
        /// </summary>
        private string getINIValue(string RSFile, string searchStr)
        {
            string returnValue = "";
            try
            {
                if (File.Exists(RSFile))
                {
                    StreamReader sr = new StreamReader(RSFile);
                    string contents = sr.ReadToEnd();
                    sr.Close();

                    //Find the search string
                    string strContent = contents.ToLower();
                    int indexPCSUBBRAND = strContent.IndexOf(searchStr.ToLower());
                    if (indexPCSUBBRAND >= 0)
                    {
                        // The search for \r starts at the match, so a key on the last line with no
                        // trailing \r yields "".
                        int endOfLine = contents.IndexOf("\r", indexPCSUBBRAND);
                        if (endOfLine > 0)
                        {
                            //This is the value now.
                            returnValue = contents.Substring(indexPCSUBBRAND + searchStr.Length, endOfLine - indexPCSUBBRAND - searchStr.Length);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return returnValue;
        }


        /// <summary>
        ///     This class gets the data from the SMBIOS registry data; the
        ///     FBYTE string is extracted from this so that it can be compared.
        ///     The feature byte pairs are kept as a string.
        /// </summary>
        private class FeatureByteInfo
        {
            /// <summary>
            /// Holds the concatenated two-character codes, or null or empty when none could be
            /// read; every query below checks this first.
            /// </summary>
            string FByteString;
            public FeatureByteInfo()
            {
                FByteString = GetFeatureByteString();
            }
            public bool FeatureByteIsAvailable()
            {
                return !(string.IsNullOrEmpty(FByteString));
            }
            public bool IsMicrosoftSignature
            {
                get
                {
                    if (string.IsNullOrEmpty(FByteString))
                        return false;
                    return CharctersIsPresent('b', 'g');
                }
            }

            public bool IsPremiumProduct
            {
                get
                {
                    if (string.IsNullOrEmpty(FByteString))
                        return false;
                    return CharctersIsPresent('a', 'H');
                }
            }

            public bool IsTouchSmartProduct
            {
                get
                {
                    if (string.IsNullOrEmpty(FByteString))
                        return false;
                    // Either of two codes counts as a positive answer.
                    return CharctersIsPresent('7', 'R') || CharctersIsPresent('5', 'G');
                }
            }

            /// <summary>
            /// Decodes the raw SMBiosData bytes with the system default code page and takes the
            /// text between the marker FBYTE# and the next '.'. Example: "...FBYTE#ab cd.xyz" puts
            /// start just after '#' with the dot five characters on, so length is 5, and stripping
            /// leaves "abcd". Returns empty when the registry key is missing, and null when the
            /// marker or dot is absent, the raw span is shorter than 2 or longer than 250
            /// characters, or anything throws.
            /// </summary>
            private string GetFeatureByteString()
            {
                try
                {
                    RegistryKey FByte = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\mssmbios\Data", false);
                    if (FByte == null) return string.Empty;
                    byte[] fbyteValue = (byte[])FByte.GetValue("SMBiosData");
                    FByte.Close();
                    string fbyte = Encoding.Default.GetString(fbyteValue);

                    // Use IndexOf as Contains seems to fail
                    int startpos = fbyte.IndexOf("FBYTE#");
                    if (startpos < 0) return null;
                    startpos = startpos + 6;
                    int endpos = fbyte.IndexOf('.', startpos);
                    if (endpos < 0) return null;
                    // endpos now points at the last character before the dot, so length equals the
                    // number of characters between marker and dot.
                    endpos--;
                    int length = endpos - startpos + 1;
                    if (length < 2 || length > 250)
                        return null;

                    string featureByte = fbyte.Substring(startpos, length);

                    // The length bounds above apply to the raw span, before NULs and spaces are
                    // removed.
                    string s = featureByte.Replace("\0", "");
                    s = s.Replace(" ", "");

                    return s;
                }
                catch
                {
                    return null;
                }

            }


            /// <summary>
            /// Walks the string in steps of two, treating each even offset as the start of a code,
            /// and reports whether any code is one followed by two. An odd length leaves the final
            /// unpaired character out, so i + 1 stays in range. An empty string gives end -2 and
            /// false. Example: in "abHg" only "ab" and "Hg" are compared, so the pair 'b','H' at
            /// offsets 1 and 2 is not found.
            /// </summary>
            private bool CharctersIsPresent(char one, char two)
            {
                try
                {
                    int end;
                    // Cannot assume that the even pairs will line up consistently throughout the string
                    // as data may not have been captured. The logic below ensures that this is the case.
                    if (FByteString.Length % 2 == 0)
                        end = FByteString.Length - 2;
                    else
                        end = FByteString.Length - 3;

                    for (int i = 0; i <= end; i += 2)
                    {
                        if (FByteString[i] == one && FByteString[i + 1] == two)
                            return true;
                    }
                }
                catch
                {
                }
                return false;
            }
        }

    }
}
