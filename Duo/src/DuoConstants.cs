/*
 * Registry paths and value names for storing and checking the secret.
 */
namespace Duo
{
    class DuoConstants
    {
        /// <summary>
        /// Host and IKey are read from here.
        /// </summary>
        public const string REGISTRY_PATH = @"SOFTWARE\Policies\Duo Security\ValteLix";
        public const string CLIENT_SECRET_PATH = @"SOFTWARE\Duo Security\ValteLix";
        public const string SKEY_VALUE_NAME = "SKey";
        public const string IKEY_VALUE_NAME = "IKey";
        public const string HOST_VALUE_NAME = "Host";
    }
}
