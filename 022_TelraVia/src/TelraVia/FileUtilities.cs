using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace TelraVia
{
    public static class FileUtilities
    {
        #region Public Methods

        /// <summary>
        /// Best effort: any exception is swallowed, so a locked file leaves the tree partly deleted
        /// and the caller is not told. A folder that does not exist is a no-op.
        /// </summary>
        public static void DeleteFolder(string folderName)
        {
            if (Directory.Exists(folderName))
            {
                try
                {
                    // A recursive Directory.Delete fails on read-only files, so file attributes
                    // are reset first.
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
                    File.SetAttributes(file, FileAttributes.Normal);
                }
            }
        }

        public static bool IsFileSignedByGnObrolin(string filepathname)
        {
            bool result = false;
            X509Certificate2 cert2;
            X509Certificate cert;

            try {
                // CreateFromSignedFile throws for an unsigned or unreadable file, and the method
                // then returns false.
                cert = X509Certificate.CreateFromSignedFile(filepathname);
                cert2 = new X509Certificate2(cert);
            } catch (Exception) { return false; }


            // Check the certificate chain.
            X509Chain chain = new X509Chain();
            // Revocation is checked online for every certificate except the root, with up to 30
            // seconds per retrieval. NoFlag tolerates no chain error.
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            result = chain.Build(cert2);

            // The signer's subject must contain the expected organisation name as a substring.
            if (result){
                result = cert2.SubjectName.Name.Contains("GN Obrolin A/S");
            }

            return result;
        }

        #endregion

    }
}
