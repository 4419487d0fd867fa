/*
 * Checks a file's embedded Authenticode signature by copying a file-info structure into unmanaged
 * memory, pointing a trust-data structure at it and calling WinVerifyTrust. The signer check runs
 * that first, then reads the signing certificate from the file and accepts it only when its
 * subject simple name is in the signer list. Both checks turn any exception into false, logging it
 * when debug logging is on.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ProductConfig.Security
{
    /// <summary>
    /// Verifies the embedded Authenticode signature of a file with WinVerifyTrust (wintrust.dll)
    /// </summary>
    public static class WinTrust
    {
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;

        // the vendor's names as a signer
        private static readonly string[] HPSigners = { "IXVEVO Inc.", "Velvito-Calmelix" };

        /// <summary>
        /// Sequential Unicode layout makes the path marshal as a wide-character pointer, matching
        /// the native structure field for field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            /// <summary>
            /// Marshal.SizeOf gives the unmanaged size, which is the size the native call expects
            /// in cbStruct.
            /// </summary>
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        /// <summary>
        /// Declared as a class so it is passed to WinVerifyTrust as a pointer without ref; the
        /// field order must match the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = WTD_UI_NONE;
            public uint fdwRevocationChecks = WTD_REVOKE_NONE;
            public uint dwUnionChoice = WTD_CHOICE_FILE;
            public IntPtr pFile = IntPtr.Zero;
            /// <summary>
            /// A state action of zero keeps no verification state, so nothing has to be closed
            /// after the call.
            /// </summary>
            public uint dwStateAction = 0;
            public IntPtr hWVTStateData = IntPtr.Zero;
            public IntPtr pwszURLReference = IntPtr.Zero;
            public uint dwProvFlags = 0;
            public uint dwUIContext = 0;
        }

        /// <summary>
        /// WinVerifyTrust returns zero when the signature verifies and an error code otherwise.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);

        /// <summary>
        /// method checks that the file has a valid embedded signature
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>false when the signature is missing or invalid, or can't be checked</returns>
        public static bool VerifyEmbeddedSignature(string filePath)
        {
            IntPtr fileInfoPtr = IntPtr.Zero;
            try
            {
                WinTrustFileInfo fileInfo = new WinTrustFileInfo();
                fileInfo.pcwszFilePath = filePath;
                // pFile is a raw IntPtr, so the marshaler cannot follow it, and the file info must
                // be placed in unmanaged memory by hand.
                fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                // fDeleteOld is false because the freshly allocated block holds no earlier
                // structure to release.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                WinTrustData trustData = new WinTrustData();
                trustData.pFile = fileInfoPtr;
                // A window handle of -1 tells WinVerifyTrust there is no interactive user.
                return WinVerifyTrust(new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, trustData) == 0;
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in VerifyEmbeddedSignature for " + filePath + ": " + exc.Message, DebugLog.IndentType.None); }
                return false;
            }
            finally
            {
                if (fileInfoPtr != IntPtr.Zero)
                {
                    // DestroyStructure must come before FreeCoTaskMem, because it frees the
                    // unmanaged path string that StructureToPtr allocated inside the block.
                    Marshal.DestroyStructure(fileInfoPtr, typeof(WinTrustFileInfo));
                    Marshal.FreeCoTaskMem(fileInfoPtr);
                }
            }
        }

        /// <summary>
        /// method checks that the file has a valid embedded signature and the vendor signed it
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool VerifyHPSignature(string filePath)
        {
            // The certificate name only counts once the signature itself has verified.
            if (!VerifyEmbeddedSignature(filePath))
            {
                return false;
            }
            try
            {
                X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                // Array.IndexOf compares names exactly and case-sensitively, so a name differing
                // only in case yields false; the false argument reads the subject rather than the
                // issuer.
                return Array.IndexOf(HPSigners, signer.GetNameInfo(X509NameType.SimpleName, false)) >= 0;
            }
            catch (Exception exc)
            {
                if (DebugLog.IsDebug) { DebugLog.LogDebugMessage("Exception in VerifyHPSignature for " + filePath + ": " + exc.Message, DebugLog.IndentType.None); }
            }
            // Reached only after an exception.
            return false;
        }
    }
}
