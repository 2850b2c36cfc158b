/*
 * Named secrets kept one file each under %LOCALAPPDATA%/BridaVio/Futures/Secrets, protected with
 * DPAPI for the current user. The file's write time is the secret's update time.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BridaVio.Futures.Core.Interfaces;

namespace BridaVio.Futures.Integration.SystemOps
{
    public sealed class DpapiSecretsStore : ISecretsStore
    {
        /// <summary>
        /// One folder per Windows user profile. Nothing is created until Protect writes a secret.
        /// </summary>
        private readonly string _folder;

        public DpapiSecretsStore()
        {
            _folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BridaVio",
                "Futures",
                "Secrets");
        }

        private string FileFor(string name)
        {
            // Every public method resolves its file here. A blank name, or one holding a character
            // not allowed in file names (path separators included), throws ArgumentException
            // before any file access.
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Invalid secret name.", nameof(name));
            return Path.Combine(_folder, name + ".dat");
        }

        public bool Has(string name)
        {
            return File.Exists(FileFor(name));
        }

        public void Protect(string name, string plainText)
        {
            var path = FileFor(name);
            Directory.CreateDirectory(_folder);
            // A null text is stored as empty. CurrentUser scope ties the bytes to this Windows
            // account, and the write replaces any earlier file.
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText ?? ""), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path, data);
        }

        public string Unprotect(string name)
        {
            var path = FileFor(name);
            if (!File.Exists(path)) return null;
            // Returns null only when no file exists. A file protected under another account fails
            // in ProtectedData.Unprotect with a CryptographicException.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
        }

        public string Last4(string name)
        {
            var value = Unprotect(name);
            if (value == null) return null;
            // Decrypts the whole secret to show its end: "abcdefgh" gives "efgh", and a value of
            // four characters or fewer is returned whole.
            return value.Length <= 4 ? value : value.Substring(value.Length - 4);
        }

        public DateTime? UpdatedAtUtc(string name)
        {
            var path = FileFor(name);
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : (DateTime?)null;
        }

        public void Remove(string name)
        {
            var path = FileFor(name);
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
