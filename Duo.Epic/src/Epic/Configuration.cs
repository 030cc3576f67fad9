/*
 * Holds the Epic-specific settings, which are serialized to and from registry values on top of the
 * shared Duo GUI configuration. Each property maps to a named registry value through its
 * data-member attributes, and its setter goes through SetOrThrowIfReadOnly. Both the constructor
 * and the post-deserialization hook force the fail-secure policy and turn off remembered
 * authentication, so registry values do not end up enabling either.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using DuoUtil.Serialization.Registry;
using Microsoft.Win32;
using Duo;

namespace Duo.Epic {
    [ComVisible(false)]
    [DataContract]
    public class Configuration : Duo.Gui.Configuration {
        /// <summary>
        /// Stored as a DWORD; 0 selects the Epic UserID key and any other value selects the Windows
        /// DomainName key for the Duo username.
        /// </summary>
        private EpicUsernameSource property_usernameSource;
        [DataMemberDword(ValueName = "EpicUsernameSource")]
        [DataMember]
        public EpicUsernameSource usernameSource {
            get { return property_usernameSource; }
            set { SetOrThrowIfReadOnly(ref property_usernameSource, value); }
        }

        /// <summary>
        /// When true, PerformAction lists every key and value the host sent in a diagnostic dialog.
        /// </summary>
        private bool property_showEpicArguments;
        [DataMemberBool(ValueName = "EpicDebugShowArguments")]
        [DataMember]
        public bool showEpicArguments {
            get { return property_showEpicArguments; }
            set { SetOrThrowIfReadOnly(ref property_showEpicArguments, value); }
        }

        /// <summary>
        /// Chooses the Debug log level when true and None when false.
        /// </summary>
        private bool property_enableDebugLogging;
        [DataMemberBool(ValueName = "EpicEnableDebugLogging")]
        [DataMember]
        public bool enableDebugLogging {
            get { return property_enableDebugLogging; }
            set { SetOrThrowIfReadOnly(ref property_enableDebugLogging, value); }
        }

        /// <summary>
        /// True selects the wizard prompt and false selects the browser-window prompt.
        /// </summary>
        private bool property_useNativeGui;
        [DataMemberBool(ValueName = "EpicUseNativeGui")]
        [DataMember]
        public bool useNativeGui {
            get { return property_useNativeGui; }
            set { SetOrThrowIfReadOnly(ref property_useNativeGui, value); }
        }

        private const Int32 CurrentSchemaVersion = 1;

        // For the purposes of backwards compatibility, any future serialized
        // members to this class shouldn't rename their ValueName.
        [DataMemberDword(ValueName = "EpicSchema")]
        [DataMember]
        private Int32 epicSchema = CurrentSchemaVersion;


        public Configuration() {
            failPolicy = Authentication.FailSecure;
            permitRememberAuthentication = false;
            agentString = "Epic";
        }

        /// <summary>
        /// property_readOnly is cleared first so the copied values can go through the
        /// read-only-checked setters, then set back to the source's readOnly value.
        /// </summary>
        public override Object Clone() {
            Configuration clone = (Configuration)base.Clone();

            clone.property_readOnly = false;
            clone.usernameSource = usernameSource;
            clone.epicSchema = epicSchema;
            clone.showEpicArguments = showEpicArguments;
            clone.enableDebugLogging = enableDebugLogging;
            clone.useNativeGui = useNativeGui;
            clone.property_readOnly = readOnly;

            return clone;
        }

        /// <summary>
        /// Runs after registry deserialization and puts back the constructor's forced values for
        /// failPolicy and remembered authentication.
        /// </summary>
        [DuoUtil.Serialization.Registry.OnDeserialized()]
        private void OnDeserialized(RegistryKey targetKey, string targetKeyPath) {
            permitRememberAuthentication = false;
            failPolicy = Authentication.FailSecure;
        }

    }

    [ComVisible(false)]
    [DataContract]
    public enum EpicUsernameSource {
        [EnumMember]
        Epic = 0,
        [EnumMember]
        Windows = 1,
    }

}
