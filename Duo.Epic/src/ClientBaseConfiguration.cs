using System;
using DuoUtil.Serialization.Registry;

namespace Duo {
    /// <summary>
    /// What every Duo client needs to reach the service. Setters throw while the object is
    /// read-only.
    /// </summary>
    public class ClientBaseConfiguration : ICloneable {
        protected bool property_readOnly;
        public bool readOnly {
            get { return property_readOnly; }
            set { property_readOnly = value; }
        }

        private string property_host;
        [DataMemberString(ValueName = "Host")]
        public string host {
            get { return property_host; }
            set { SetOrThrowIfReadOnly(ref property_host, value); }
        }

        private string property_ikey;
        [DataMemberString(ValueName = "IKey")]
        public string ikey {
            get { return property_ikey; }
            set { SetOrThrowIfReadOnly(ref property_ikey, value); }
        }

        private string property_skey;
        // Stored encrypted by DuoSecretProtection.SaveSecret.
        [DataMemberString(ValueName = "SKey", Protected = true)]
        public string skey {
            get { return property_skey; }
            set { SetOrThrowIfReadOnly(ref property_skey, value); }
        }

        private Authentication.FailPolicy property_failPolicy;
        public Authentication.FailPolicy failPolicy {
            get { return property_failPolicy; }
            set { SetOrThrowIfReadOnly(ref property_failPolicy, value); }
        }

        private string property_agentString;
        /// <summary>
        /// Sent to the service as the User-Agent.
        /// </summary>
        public string agentString {
            get { return property_agentString; }
            set { SetOrThrowIfReadOnly(ref property_agentString, value); }
        }

        protected void SetOrThrowIfReadOnly<T>(ref T field, T value) {
            if (property_readOnly) {
                throw new InvalidOperationException("The configuration is read-only.");
            }
            field = value;
        }

        /// <summary>
        /// A copy of every value, read-only when this is.
        /// </summary>
        public virtual Object Clone() {
            return MemberwiseClone();
        }

        /// <summary>
        /// False with the name of the first of Host, IKey and SKey that is empty.
        /// </summary>
        public bool IsValid(out string missing) {
            missing = string.IsNullOrEmpty(host) ? "Host" : string.IsNullOrEmpty(ikey) ? "IKey" : string.IsNullOrEmpty(skey) ? "SKey" : null;
            return missing == null;
        }

        public static string CreateAgentStringProductVersion(string product) {
            return string.Format("{0}/{1}", product, typeof(ClientBaseConfiguration).Assembly.GetName().Version);
        }
    }
}
