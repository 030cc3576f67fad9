/*
 * These tests check that DuoSecretProtection stores the SKey encrypted with machine-scope DPAPI
 * and entropy in the 32-bit registry view, and that ValidateSecret accepts only a key the service
 * accepts. They also check that a caller without a matching signature gets neither entropy nor a
 * saved value.
 */
using Duo;
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Security.Tests {
    public class SecretProtectionTests {
        static string SavedSecret() {
            // The 32-bit view is opened explicitly, so the test reads the same place whatever the
            // bitness of the test process.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = baseKey.OpenSubKey(@"SOFTWARE\Duo Security\ValteLix")) {
                return key?.GetValue("SKey") as string;
            }
        }

        [Fact]
        public void SaveSecretWritesTheSkeyEncryptedToThe32BitMachineKey() {
            Harness.Reset();
            string saved = SavedSecret();
            Assert.NotEqual(Harness.SKey, saved);
            byte[] entropy = Encoding.UTF8.GetBytes(new DuoSecretProtection().GetEntropyString());
            // Decrypting with the device's entropy and machine scope must give back the plain
            // SKey.
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(saved), entropy, DataProtectionScope.LocalMachine);
            Assert.Equal(Harness.SKey, Encoding.UTF8.GetString(plain));
        }

        [Fact]
        public void ValidateSecretIsTrueOnlyForTheSkeyTheServiceAccepts() {
            Harness.Reset();
            var protection = new DuoSecretProtection();
            Assert.True(protection.ValidateSecret(Harness.SKey));
            Assert.False(protection.ValidateSecret("another-secret-key"));
            // Without Host even the right key fails, so validation depends on reaching the
            // service.
            Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Duo Security\ValteLix", true).DeleteValue("Host");
            Assert.False(protection.ValidateSecret(Harness.SKey));
        }

        [Fact]
        public void ACallerSignedWithAnotherKeyGetsNoEntropyAndSavesNothing() {
            Harness.Reset();
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Duo Security\ValteLix");
            // Created through reflection, so the calling assembly is mscorlib, not this signed one.
            var protection = (DuoSecretProtection)Activator.CreateInstance(typeof(DuoSecretProtection));
            Assert.Equal("Signatures do not match", Assert.Throws<Exception>(() => protection.GetEntropyString()).Message);
            Assert.Throws<Exception>(() => protection.SaveSecret(Harness.SKey));
            Assert.Null(SavedSecret());
        }
    }
}
