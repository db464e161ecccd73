/*
 * Provides two file helpers: a folder delete that first clears file attributes, and a check of a
 * file's Authenticode signature. DeleteFolder walks the tree with ResetFilesInFolder, setting
 * every file to Normal so that read-only files cannot block the recursive delete, and it discards
 * any failure. The signature check reads the signer certificate from the file and has
 * WinVerifyTrust confirm through IsSignatureIntact that the signature matches the contents. It
 * then builds the certificate chain with online revocation checks and finally requires a fixed
 * organization name in the certificate subject.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TelraVia
{
    public static class FileUtilities
    {
        #region Public Methods

        /// <summary>
        /// Does nothing when the folder is absent; any exception from resetting or deleting is
        /// discarded, so callers cannot tell whether the folder is gone.
        /// </summary>
        public static void DeleteFolder(string folderName)
        {
            if (Directory.Exists(folderName))
            {
                try
                {
                    // Attributes are reset first because a recursive Directory.Delete fails on
                    // read-only files.
                    ResetFilesInFolder(folderName);
                    Directory.Delete(folderName, true);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion

        #region Private Methods

        private static void ResetFilesInFolder(string directory)
        {
            if (Directory.Exists(directory))
            {
                // First work our way down from the given directory, ignoring files
                // and just recursively calling.
                string[] subdirectories = Directory.GetDirectories(directory);
                foreach (string subdirectory in subdirectories)
                {
                    ResetFilesInFolder(subdirectory);
                }

                // Change the attribute of each file to allow it to be deleted later.
                string[] files = Directory.GetFiles(directory);
                foreach (string file in files)
                {
                    // Normal clears the read-only, hidden and system flags on each file; the
                    // attributes of the folders themselves are left unchanged.
                    File.SetAttributes(file, FileAttributes.Normal);
                }
            }
        }

        public static bool IsFileSignedByGnObrolin(string filepathname)
        {
            // Starts as false, so every early exit reports the file as not signed.
            bool result = false;
            X509Certificate2 cert2;
            X509Certificate cert;

            try {
                // CreateFromSignedFile throws when the file has no embedded signature, and the
                // catch turns that into false.
                cert = X509Certificate.CreateFromSignedFile(filepathname);
                cert2 = new X509Certificate2(cert);
                // A certificate alone does not prove the file is unchanged, so the signature is
                // checked against the contents before the chain is evaluated.
                if (!IsSignatureIntact(filepathname)) { return false; }
            } catch (Exception) { return false; }


            // Check the certificate chain.
            X509Chain chain = new X509Chain();
            // Revocation is checked for every certificate in the chain except the root, fetched
            // online with up to 30 seconds allowed for URL retrieval.
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
            // NoFlag ignores no errors, so any chain problem, such as an expired or untrusted
            // certificate, makes Build return false.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            // Chain building may use the network and sits outside the try, so exceptions raised
            // here reach the caller.
            result = chain.Build(cert2);

            if (result){
                // A valid chain is not enough: the subject's distinguished name must also contain
                // the fixed organization string, matched as a case-sensitive substring.
                result = cert2.SubjectName.Name.Contains("GN Obrolin A/S");
            }

            return result;
        }

        /// <summary>
        /// Sequential layout keeps the field order the native structures expect, because both are
        /// marshalled to WinVerifyTrust, one by pointer and one by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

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
        /// Returns zero when the file verifies and a nonzero status otherwise.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        // Verifies that the file's Authenticode signature matches its contents.
        private static bool IsSignatureIntact(string filepathname)
        {
            IntPtr path = IntPtr.Zero;
            IntPtr pFile = IntPtr.Zero;
            try {
                // The path and the file-info struct are copied to unmanaged memory because
                // WinTrustData holds raw pointers to them; both are freed in finally.
                path = Marshal.StringToHGlobalUni(filepathname);
                WinTrustFileInfo fileInfo = new WinTrustFileInfo();
                fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
                fileInfo.pcwszFilePath = path;
                pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                // Passes false because the newly allocated block holds no earlier structure that
                // would need releasing.
                Marshal.StructureToPtr(fileInfo, pFile, false);

                WinTrustData data = new WinTrustData();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
                data.dwUIChoice = 2;    // no UI
                data.dwUnionChoice = 1; // file
                data.pFile = pFile;
                // Action identifier passed to WinVerifyTrust to choose the verification policy.
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                return WinVerifyTrust(IntPtr.Zero, action, ref data) == 0;
            } finally {
                // FreeHGlobal ignores IntPtr.Zero, so this also works when an allocation above was
                // never reached.
                Marshal.FreeHGlobal(pFile);
                Marshal.FreeHGlobal(path);
            }
        }

        #endregion

    }
}
