using Microsoft.Win32;
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Duo
{
    /// <summary>
    /// Registry, encryption and signature helpers of DuoSecretProtection. Internal, so that it does
    /// not hide the DuoUtil namespace from the assemblies that reference this one.
    /// </summary>
    internal static class DuoUtil
    {
        /// <summary>
        /// DPAPI with machine scope, the caller's entropy string as UTF-8 entropy, as base64.
        /// </summary>
        internal static string ProtectRegistryValue(string value, IDuoSecretProtection protection)
        {
            byte[] entropy = Encoding.UTF8.GetBytes(protection.GetEntropyString());
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), entropy, DataProtectionScope.LocalMachine));
        }

        internal static void WriteToRegistry(string path, string name, string value, RegistryView view)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var key = baseKey.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        internal static string GetRegistryValue(string path, string name, RegistryView view)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var key = baseKey.OpenSubKey(path))
            {
                return key?.GetValue(name) as string;
            }
        }

        /// <summary>
        /// True only when the assembly at path carries the same strong-name public key token as this
        /// one.
        /// </summary>
        internal static bool CompareSignatures(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            byte[] token = AssemblyName.GetAssemblyName(path).GetPublicKeyToken();
            byte[] ownToken = typeof(DuoUtil).Assembly.GetName().GetPublicKeyToken();
            return token != null && token.Length > 0 && token.SequenceEqual(ownToken);
        }

        internal static string ObfuscateEntropy(string entropy)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(entropy)));
            }
        }

        internal static bool ValidateKeys(string sKey, string host, string iKey)
        {
            return new Authentication(host, iKey, sKey, "DuoSecretProtection").Check();
        }
    }
}
