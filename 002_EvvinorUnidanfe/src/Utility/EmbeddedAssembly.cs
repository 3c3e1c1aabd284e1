/*
 * Unpacks files embedded as resources into CurrentDirectory, so the console and its DLLs exist on
 * disk. Load compares SHA-1 hashes of two target files with their embedded copies. If an update is
 * needed, it writes out each resource under this assembly's Unidanfe_EXE prefix, then loads the
 * unpacked Evvinor.Unidanfe.dll and writes out that assembly's DLL_Unidanfe.dll resources. A file
 * is rewritten only when it is missing or its hash differs from the embedded bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace Evvinor.Unidanfe.Utility
{
    public static class EmbeddedAssembly
    {
        static Assembly _currentAssembly;
        static string _currentDirectory;

        /// <summary>
        /// Cached on first read; GetAssembly returns the assembly that defines EmbeddedAssembly.
        /// </summary>
        internal static Assembly CurrentAssembly => _currentAssembly ?? (_currentAssembly = Assembly.GetAssembly(typeof(EmbeddedAssembly)));

        public static string CurrentDirectory
        {
            // Defaults to a Evvinor_EXE folder beside this assembly; setting null restores that
            // default on the next read.
            get => _currentDirectory ?? (_currentDirectory = Path.Combine(new FileInfo(CurrentAssembly.Location).DirectoryName, "Evvinor_EXE"));
            set { _currentDirectory = value; }
        }

        /// <summary>
        /// Skips everything when both checked files exist and match their embedded copies. This
        /// assembly's resources must be unpacked first, because the second pass loads
        /// Evvinor.Unidanfe.dll from that folder and unpacks its resources too.
        /// </summary>
        public static void Load()
        {
            if (HasUnidanfeUpdate("Evvinor.Unidanfe.Unidanfe_EXE.Evvinor.Unidanfe.dll", "Evvinor.Unidanfe.Unidanfe_EXE.") is false)
                return;

            foreach (var s in CurrentAssembly.GetManifestResourceNames().ToArray())
            {
                // The file name is the resource name minus the prefix, e.g. prefix +
                // "Evvinor.Unidanfe.dll" becomes Evvinor.Unidanfe.dll.
                if (s.Contains("Evvinor.Unidanfe.Unidanfe_EXE."))
                    Load(s, CurrentDirectory, "Evvinor.Unidanfe.Unidanfe_EXE.", CurrentAssembly);
            }

            // LoadFile loads from this exact path and throws if the first loop did not leave the
            // file there.
            var nugetAssembly = Assembly.LoadFile(Path.Combine(CurrentDirectory, "Evvinor.Unidanfe.dll"));
            foreach (var s in nugetAssembly.GetManifestResourceNames())
            {
                if (s.Contains("Evvinor.Unidanfe.DLL_Unidanfe.dll."))
                    Load(s, CurrentDirectory, "Evvinor.Unidanfe.DLL_Unidanfe.dll.", nugetAssembly);
            }

        }

        /// <summary>
        /// Creates the target folder, including its parents, then writes the bytes. An IOException,
        /// such as one from a file held open by a running console, is ignored and leaves the old
        /// file in place.
        /// </summary>
        private static void CreateFile(string fullFileName, byte[] ba)
        {
            new FileInfo(fullFileName).Directory.Create();
            try
            {
                File.WriteAllBytes(fullFileName, ba);
            }
            catch (IOException) { }
        }

        /// <summary>
        /// BitConverter formats the hash as dash-separated hex pairs, the same format used for
        /// embedded hashes, so the two can be compared as strings.
        /// </summary>
        private static string GetFileHash(string filename)
        {
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                using (var stream = File.OpenRead(filename))
                {
                    //The underlying static OpenRead function returns a stream that uses: FileShare.Read.
                    return BitConverter.ToString(sha1.ComputeHash(stream));
                }
            }
        }

        private static bool HasUnidanfeUpdate(string embeddedResourceName, string embeddedResourceNamePrefix)
        {
            // The || stops at the first check that reports a change. The console check also looks
            // up its resource in this assembly, and a missing resource counts as a change.
            return HasUnidanfeUpd(embeddedResourceName, embeddedResourceNamePrefix) ||
                HasUnidanfeUpd("Evvinor.Unidanfe.DLL_Unidanfe.dll.Evvinor.Unidanfe.Console.exe", "Evvinor.Unidanfe.DLL_Unidanfe.dll.");
        }

        /// <summary>
        /// Returns true when the file is missing, the resource is absent or the hashes differ. The
        /// file name drops every occurrence of the prefix, e.g. prefix + "Evvinor.Unidanfe.dll"
        /// checks Evvinor.Unidanfe.dll.
        /// </summary>
        private static bool HasUnidanfeUpd(string embeddedResourceName, string embeddedResourceNamePrefix)
        {
            var fullFile = Path.Combine(CurrentDirectory, embeddedResourceName.Replace(embeddedResourceNamePrefix, ""));

            if (!File.Exists(fullFile))
                return true;

            var embeddedHash = "";
            byte[] ba = null;

            using (Stream stream = CurrentAssembly.GetManifestResourceStream(embeddedResourceName))
            {
                if (stream == null)
                    return true;

                ba = new byte[stream.Length];
                stream.Read(ba, 0, (int)stream.Length);
            }

            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                embeddedHash = BitConverter.ToString(sha1.ComputeHash(ba));
            }

            var hash = GetFileHash(fullFile);

            return (string.Compare(hash, embeddedHash) != 0);
        }

        /// <summary>
        /// Returns false only when the resource is missing. Otherwise it writes the file if it is
        /// absent or its hash differs, and returns true even when CreateFile ignored a write error.
        /// </summary>
        private static bool Load(string embeddedResourceName, string directory, string replace, Assembly assembly = null)
        {
            byte[] ba = null;

            // A null assembly falls back to this one.
            assembly = assembly ?? CurrentAssembly;

            using (Stream stream = assembly.GetManifestResourceStream(embeddedResourceName))
            {
                if (stream == null)
                    return false;

                ba = new byte[stream.Length];
                stream.Read(ba, 0, (int)stream.Length);
            }

            var fullFile = Path.Combine(directory, embeddedResourceName.Replace(replace, ""));

            if (!File.Exists(fullFile))
                CreateFile(fullFile, ba);
            else
            {
                var embeddedHash = "";

                using (var sha1 = new SHA1CryptoServiceProvider())
                {
                    embeddedHash = BitConverter.ToString(sha1.ComputeHash(ba));
                }

                var hash = GetFileHash(fullFile);

                if (string.Compare(hash, embeddedHash) != 0)
                    CreateFile(fullFile, ba);
            }

            return true;
        }


    }
}
