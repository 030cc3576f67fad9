/*
 * Stores a secret in the registry after DuoUtil.ProtectRegistryValue encrypts it with this
 * instance passed in, and checks a key against the Host and IKey policy values. The entropy string
 * is handed out only when the signature check on the assembly that created the object passes.
 */
using Microsoft.Win32;
using System;
using System.Reflection;

namespace Duo
{
    public class DuoSecretProtection : IDuoSecretProtection
    {
        /// <summary>
        /// Set once at construction, so the signature check concerns the assembly that created the
        /// object, not later callers.
        /// </summary>
        private string _callingAssemblyPath;

        public DuoSecretProtection()
        {
            _callingAssemblyPath = Assembly.GetCallingAssembly()?.Location;
        }

        public void SaveSecret(string secret)
        {
            string encryptedSecret = DuoUtil.ProtectRegistryValue(secret, this);
            // An empty result is treated like null and stops the write, so no blank SKey is
            // stored.
            if (string.IsNullOrEmpty(encryptedSecret))
            {
                throw new Exception("Failed to encrypt the secret. encryptedSecret was null");
            }
            
            DuoUtil.WriteToRegistry(DuoConstants.CLIENT_SECRET_PATH, DuoConstants.SKEY_VALUE_NAME, encryptedSecret, RegistryView.Registry32);
        }

        public virtual string GetEntropyString()
        {
            if (DuoUtil.CompareSignatures(_callingAssemblyPath))
            {
                Console.WriteLine("Signatures match. Generating entropy string.");
                return DuoUtil.ObfuscateEntropy("ENTROPY_PLACEHOLDER");
            }
            else
            {
                throw new Exception("Signatures do not match");
            }
        }

        public bool ValidateSecret(string sKey)
        {
            // Any exception from reading values or validating is reported as false rather than
            // thrown.
            try
            {
                var host = DuoUtil.GetRegistryValue(DuoConstants.REGISTRY_PATH, DuoConstants.HOST_VALUE_NAME, RegistryView.Registry64);
                var iKey = DuoUtil.GetRegistryValue(DuoConstants.REGISTRY_PATH, DuoConstants.IKEY_VALUE_NAME, RegistryView.Registry64);
                return DuoUtil.ValidateKeys(sKey, host, iKey);
            }
            catch
            {
                return false;
            }
        }
    }
}
