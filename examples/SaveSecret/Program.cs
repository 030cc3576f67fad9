using Duo;
using System;

namespace SaveSecret
{
    /// <summary>
    /// What an installer does with the SKey: checks it against the Duo service with the Host and
    /// IKey of the policy key, and saves it encrypted when it is valid.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SaveSecret.exe <skey>");
                return 2;
            }
            var protection = new DuoSecretProtection();
            bool valid = protection.ValidateSecret(args[0]);
            Console.WriteLine(valid ? "The SKey is valid." : "The SKey is not valid.");
            if (!valid)
            {
                return 1;
            }
            protection.SaveSecret(args[0]);
            Console.WriteLine("The SKey is saved, encrypted.");
            return 0;
        }
    }
}
