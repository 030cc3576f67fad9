/*
 * Saves and checks the SKey and supplies the encryption entropy.
 */
namespace Duo
{
    public interface IDuoSecretProtection
    {
        void SaveSecret(string secret);
        string GetEntropyString();
        bool ValidateSecret(string sKey);
    }
}
