/*
 * Plugs Duo two-factor authentication into the Epic host's login flow through a COM-visible
 * authentication device. Initialize reads settings from the registry, sets up logging and must
 * succeed before the other calls do anything useful; the configuration field doubles as the
 * initialized flag. PrepareAction tells the host which keys to send, and PerformAction reads those
 * keys, shows a Duo prompt and, on allow, extracts the SAML assertion from the Duo response and
 * hands it back with the validated username. Failures are reported to the host as a category and a
 * description joined by a BEL character, and most are also logged and shown in a message box.
 */
using Duo;
using DuoUtil.Logger;
using DuoUtil.Serialization.Registry;
using Epic.Core.Authentication.AuthenticationCommon;
using Epic.Core.Authentication.AuthenticationInterfaces;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Diagnostics;

namespace Duo.Epic
{
    /// <summary>
    /// Exposed to COM under a fixed ProgId and Guid so the host can create it by name; it
    /// implements both the device interface and the login-result callback interface.
    /// </summary>
    [ComVisible(true)]
    [ProgId("Duo.EpicHyperdrive.AuthenticationDevice")]
    [Guid("E2689EEA-A635-4B5B-9C5C-A9E95C86C0E5")]
    public class AuthenticationDevice : IAuthenticationNET, IAuthenticationNETLoginResult {
        /// <summary>
        /// Dictionary keys exchanged with the host: the first four are requested or read as input,
        /// while Validated and SAMLToken are written to the result of PerformAction.
        /// </summary>
        private const string InfoKey_EpicUsername = "UserID";
        private const string InfoKey_WindowsUsername = "DomainName";
        private const string InfoKey_ParentWindowHandle = "ParentWindowHandle";
        private const string InfoKey_Validated = "Validated";
        private const string InfoKey_SAMLAudience = "SAMLAudience";
        private const string InfoKey_SAMLToken = "SAMLToken";

        /// <summary>
        /// Registry paths read in order by Initialize: the native view, then the 32-bit view, then
        /// the policy key.
        /// </summary>
        private const string Key_MachineSettings = @"HKEY_LOCAL_MACHINE\SOFTWARE\Duo Security\ValteLix";
        private const string Key_MachineSettings_32 = @"HKEY_LOCAL_MACHINE32\SOFTWARE\Duo Security\ValteLix";
        private const string Key_PolicySettings = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Duo Security\ValteLix";
        private const string Key_PerUserSettings = @"HKEY_CURRENT_USER\SOFTWARE\Duo Security\ValteLix";

        private const string ValueName_TrustToken = "Trust Token";

        private const string ErrorMessageCaption = "Duo Authentication Error";

        private readonly byte[] AdditionalEntropy = System.Text.Encoding.Unicode.GetBytes("Duo Security");

        private const string SAML_Issuer = "https://epic.duosecurity.com";
        private const string SAML_AuthenticationContextClass = "urn:oasis:names:tc:SAML:2.0:ac:classes:MobileTwoFactorContract";
        private const string SAML_CertificateFilePath = @"\DuoEpicHyperdrive\epickeys.pfx";

        /// <summary>
        /// Each member's name is the literal category text that GetEpicErrorMessage puts in front
        /// of the description.
        /// </summary>
        private enum EpicErrorMessageType {
            Unknown = 0,
            Mismatch = 1,
            Cancel = 2,
            Generic = 3,
            Fault = 4
        }

        /// <summary>
        /// Set only when Initialize succeeds and cleared by Destroy; nothing else here reads it.
        /// </summary>
        private IAuthenticationHostNET epicHost;

        /// <summary>
        /// Null means not initialized: PrepareAction and PerformAction both check it, and a failed
        /// validation in Initialize puts it back to null.
        /// </summary>
        private Configuration configuration;


        /// <summary>
        /// Used as the owner window when the host sends a parent window handle that does not parse
        /// as an Int32.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        public bool Initialize(IAuthenticationHostNET authHostReference, Dictionary<string, string> contextInfo, out string errorMessage, out bool persistent) {
            string missingConfig, errorMessageDetail = null;
            bool succeeded = false;
            persistent = false;

            // A second Initialize on the same instance is refused rather than reloading settings.
            if (configuration != null) {
                errorMessageDetail = "The Duo authentication device has already initialized.";
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorMessageDetail);
                globalLogger.WriteLine(errorMessageDetail, LogLevel.Info);
                EpicUtil.Gui.ShowMessageBoxOverActiveWindow(errorMessageDetail, ErrorMessageCaption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                return false;
            }

            SerializationServices.DeserializeObjectNoThrow(Key_MachineSettings, out configuration);

            // Each later read is given the configuration built so far as its extra argument, and
            // the policy key is read last.
            SerializationServices.DeserializeObjectNoThrow(Key_MachineSettings_32, out configuration, configuration);

            SerializationServices.DeserializeObjectNoThrow(Key_PolicySettings, out configuration, configuration);

            configuration.agentString = ClientBaseConfiguration.CreateAgentStringProductVersion("DuoEpic");

            DuoUtil.Logger.Configuration loggerConfiguration = new DuoUtil.Logger.Configuration();
            // always write to %system%\Documents and Settings\All Users\Application Data\Duo Security
            loggerConfiguration.targetDirectoryType = TargetDirectoryType.SharedApplicationData;
            loggerConfiguration.targetFileNodeName = "ValteLix.log";
            // The level comes from the loaded settings and is set before the logger is
            // initialized, so with debug logging off the level is None.
            globalLogger.LogLevel = configuration.enableDebugLogging ? LogLevel.Debug : LogLevel.None;
            if (globalLogger.Initialize(loggerConfiguration) == null) {
                globalLogger.LogProcessInfo();
            }
            
            // On failure missingConfig names the absent setting, and configuration is reset so
            // that later calls report "not initialized".
            if (configuration.IsValid(out missingConfig)) {
                epicHost = authHostReference;
                errorMessage = null;
                succeeded = true;
                globalLogger.WriteLine("Initialize completed successfully", LogLevel.Info);
            } else {
                errorMessageDetail = String.Format("Configuration value {0} was not specified or is missing.  Unable to authenticate to Duo.", missingConfig);
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorMessageDetail);
                configuration = null;
                globalLogger.WriteLine(errorMessage, LogLevel.Info);
                EpicUtil.Gui.ShowMessageBoxOverActiveWindow(errorMessageDetail, ErrorMessageCaption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);
            }
            return succeeded;
        }

        /// <summary>
        /// Turns the base64 SAML response from Duo into the XML text of its saml:Assertion element,
        /// or null when the input is blank, not base64, or not readable as a SAML2 token. The
        /// decoded bytes are read as UTF-8 and trimmed before parsing.
        /// </summary>
        private string parseSamlResponse(string samlResponse) {
            if (string.IsNullOrWhiteSpace(samlResponse)) {
                globalLogger.WriteLine("No SAML token in auth response", LogLevel.Info);
                return null;
            }
            try {
                var decodedResponse = Convert.FromBase64String(samlResponse);
                // DecodedResponse is a utf-8 encoded XML token
                samlResponse = Encoding.UTF8.GetString(decodedResponse).Trim();
            } catch (FormatException) {
                // There was an encoding error which might have happened if the SAML response was not base64 encoded (such as with the short SAML response migration)
                globalLogger.WriteLine("Error: Unable to read SAML token as base64 string - {0} characters", samlResponse.Length);
                return null;
            }
            var securityTokenHandler = new Saml2SecurityTokenHandler();
            XmlReader reader = XmlReader.Create(new StringReader(samlResponse));
            // Moves the reader onto the first element named with the saml prefix; CanReadToken
            // then checks the reader at that position.
            reader.ReadToDescendant("saml:Assertion");
            try {
                if (!securityTokenHandler.CanReadToken(reader)) {
                    // Something happened that is not an exception that prevented us from reading the SAML response into our local handler
                    globalLogger.WriteLine("Error: Unable to read SAML response - {0} characters", samlResponse.Length);
                    return null;
                }
            } catch (Exception ex) {
                // Something went wrong with reading the SAML response with our handler
                globalLogger.WriteLine("Error: exception occured while reading SAML response - {0}", ex);
                return null;
            }
            var assertionString = readAssertionElement(reader);
            globalLogger.WriteLine("Parsed assertion from SAML response - {0} characters", assertionString.Length);
            return assertionString;
        }

        /// <summary>
        /// XmlDocument.Load on a reader positioned at an element loads that element and its
        /// subtree, so only the assertion is returned, not the whole response. Keeping whitespace
        /// means the returned text keeps the assertion's original whitespace rather than a
        /// reformatted copy.
        /// </summary>
        private static string readAssertionElement(XmlReader reader) {
            var node = new XmlDocument();
            node.PreserveWhitespace = true;
            node.Load(reader);
            // Create a new StringWriter to write to a string
            var stringWriter = new StringWriter();
            // Create an XmlTextWriter over the StringWriter
            var writer = new XmlTextWriter(stringWriter);
            // Write the XML document
            node.WriteTo(writer);
            return stringWriter.ToString();
        }

        /// <summary>
        /// Picks the key by usernameSource: Epic reads UserID and any other value reads DomainName.
        /// TryGetValue sets userName to null when the key is absent, so the empty-string start
        /// value never survives, and the caller treats null and blank alike.
        /// </summary>
        private string getDuoUsername(Dictionary<string, string> requestedInfo) {
            string userName = "";
            if (configuration.usernameSource == EpicUsernameSource.Epic)
                requestedInfo.TryGetValue(InfoKey_EpicUsername, out userName);
            else
                requestedInfo.TryGetValue(InfoKey_WindowsUsername, out userName);
            return userName;
        }

        /// <summary>
        /// Only a User object with the Login action is supported; for it the host is asked for
        /// UserID, the parent window handle, the SAML audience and, when the source is Windows,
        /// DomainName as well.
        /// </summary>
        public bool PrepareAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> contextInfo, out Dictionary<string, AuthDataRequirement> neededInfo, out string errorMessage) {
            bool workflowSupported = false;
            string errorMessageDetail = null;

            neededInfo = null;

            if (configuration == null) {
                errorMessageDetail = "Duo Authentication for Epic not initialized.  Unable to authenticate.";
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorMessageDetail);
                globalLogger.WriteLine(errorMessageDetail, LogLevel.Info);
                EpicUtil.Gui.ShowMessageBoxOverActiveWindow(errorMessageDetail, ErrorMessageCaption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);
            } else if (authObject == AuthenticationObject.User && action == AuthenticationAction.Login) {
                neededInfo = new Dictionary<string, AuthDataRequirement>();

                // UserID is always requested, even for the Windows source, because PerformAction
                // copies it into the result on success.
                neededInfo.Add(InfoKey_EpicUsername, AuthDataRequirement.Mandatory);

                if (configuration.usernameSource == EpicUsernameSource.Windows) {
                    neededInfo.Add(InfoKey_WindowsUsername, AuthDataRequirement.Mandatory);
                }

                neededInfo.Add(InfoKey_ParentWindowHandle, AuthDataRequirement.Mandatory);
                neededInfo.Add(InfoKey_SAMLAudience, AuthDataRequirement.Mandatory);
                errorMessage = null;
                globalLogger.WriteLine("PrepareAction returned successfully", LogLevel.Info);
                workflowSupported = true;
            } else {
                errorMessageDetail = "Duo Authentication for Epic is only valid for User logins in Direct mode.";
                errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorMessageDetail);
                globalLogger.WriteLine(errorMessageDetail, LogLevel.Info);
                EpicUtil.Gui.ShowMessageBoxOverActiveWindow(errorMessageDetail, ErrorMessageCaption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);
            }
            return workflowSupported;
        }

        /// <summary>
        /// Returns an empty dictionary and leaves failed true unless Duo allows the login and a
        /// SAML assertion is extracted. Validation problems are raised as
        /// PerformActionValidationException and caught at the end to set errorMessage, log and show
        /// a box; deny outcomes set errorMessage without a box, and any other exception leaves the
        /// method.
        /// </summary>
        public Dictionary<string, string> PerformAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> requestedInfo, out bool failed, out string errorMessage) {
            Dictionary<string, string> resultInfo = new Dictionary<string, string>();
            IntPtr windowHandle = IntPtr.Zero;
            string duoUsername = null;
            Gui.ShowResult showResult = null;
            string errorMessageDetail = null;
            string sessionId = null;

            // Checked before the initialization guard, hence the null test; when on, every key and
            // value the host sent is listed in a dialog.
            if (configuration != null && configuration.showEpicArguments) {
                string dialogOutput = string.Format("Epic object type = {0}, Action = {1}\n", authObject, action);
                dialogOutput += "Keys sent by Epic listed below\n\n";
                foreach (var entry in requestedInfo) {
                    dialogOutput += string.Format("{0} = {1}\n", entry.Key, entry.Value);
                }
                EpicUtil.Gui.ShowMessageBoxOverActiveWindow(dialogOutput, "Duo Diagnostics", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);
            }

            // Starts as failed, and only the allow path with a non-blank assertion clears it.
            failed = true;

            try {
                if (configuration == null) {
                    errorMessageDetail = "Duo Authentication for Epic not initialized.  Unable to authenticate.";
                    errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorMessageDetail);
                    throw new PerformActionValidationException(errorMessage, errorMessageDetail);
                }

                // Object type is checked first, so a non-User object is reported as such even if
                // the action is also wrong.
                if (authObject != AuthenticationObject.User || action != AuthenticationAction.Login) {
                    string detail;

                    if (authObject != AuthenticationObject.User) {
                        detail = string.Format("Duo Authentication for Epic is only valid for User logins in Direct mode.  Epic has requested a login for a {0} object instead of a User object.  Unable to login.", authObject);
                    } else {
                        detail = string.Format("Duo Authentication for Epic is only valid for User logins in Direct mode.  Epic has specified a {0} mode login instead of a Direct mode login.  Unable to login.", action);
                    }

                    errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Mismatch, detail);
                    throw new PerformActionValidationException(errorMessage, detail);
                }

                duoUsername = getDuoUsername(requestedInfo);
                if (string.IsNullOrWhiteSpace(duoUsername)) {
                    errorMessageDetail = String.Format("Username key {0} not provided to the Duo authentication device.  Cannot authenticate user.", configuration.usernameSource == EpicUsernameSource.Epic ? InfoKey_EpicUsername : InfoKey_WindowsUsername);
                    errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Fault, errorMessageDetail);
                    throw new PerformActionValidationException(errorMessage, errorMessageDetail);
                }

                // If the key is absent the handle stays IntPtr.Zero; if its value does not parse
                // as an Int32, the foreground window is used.
                if (requestedInfo.ContainsKey(InfoKey_ParentWindowHandle)) {
                    Int32 windowHandleInt;
                    if (Int32.TryParse(requestedInfo[InfoKey_ParentWindowHandle], out windowHandleInt)) {
                        globalLogger.WriteLine("windowHandleInt received. - {0}", windowHandleInt);
                        globalLogger.WriteLine("User name - {0}", duoUsername);
                        windowHandle = new IntPtr(windowHandleInt);
                    } else {
                        windowHandle = GetForegroundWindow();
                    }
                }

                // TryGetValue overwrites this with null when the key is missing, so the prompt
                // then gets a null audience rather than an empty string.
                string SAMLAudience = "";

                if (!requestedInfo.TryGetValue(InfoKey_SAMLAudience, out SAMLAudience)) {
                    globalLogger.WriteLine("SAMLAudience key {0} not provided to the Duo authentication device.", InfoKey_SAMLAudience);
                }

                // useNativeGui chooses between the wizard and the browser window; both get the
                // same arguments, and sessionId is always null here.
                if (configuration.useNativeGui) {
                    showResult = Gui.AuthenticationWizard.DoShow(windowHandle,
                        configuration,
                        null,
                        null,
                        duoUsername,
                        Authentication.ClientIpSource.Automatic,
                        null, sessionId, SAMLAudience);
                } else {
                    showResult = Gui.AuthenticationBrowserWindow.DoShow(windowHandle,
                        configuration,
                        null,
                        null,
                        duoUsername,
                        Authentication.ClientIpSource.Automatic,
                        null, sessionId, SAMLAudience);
                }

                if (showResult.authenticationResult.allow) {
                    globalLogger.WriteLine("Result:  Allow", LogLevel.Info);

                    // An allow result with no usable SAML assertion is turned into a Generic
                    // error, so the host never gets Validated without a token.
                    var samlString = parseSamlResponse(showResult.authenticationResult.samlResponse);
                    // Without the assertion failed stays set and nothing is put in the result.
                    if (string.IsNullOrWhiteSpace(samlString)) {
                        errorMessageDetail = "Duo is not configured for Epic Hyperdrive. Contact your system administrator for assistance.";
                        errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorMessageDetail);
                        throw new PerformActionValidationException(errorMessage, errorMessageDetail);
                    }
                    failed = false;
                    errorMessage = null;
                    resultInfo[InfoKey_Validated] = "1"; // 1 means true. 
                    resultInfo[InfoKey_EpicUsername] = requestedInfo[InfoKey_EpicUsername];
                    resultInfo[InfoKey_SAMLToken] = samlString;
                } else {
                    // Deny causes are tested in this order: a failure outside the result, an
                    // unknown user, a cancel, and otherwise a plain denial; only the cancel case
                    // uses the Cancel category.
                    if (showResult.nonresultFailure != null) {
                        errorMessageDetail = String.Format("Error {0}:  {1}", showResult.nonresultFailure.GetType().Name, showResult.nonresultFailure.Message);
                        errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Unknown, errorMessageDetail);
                    } else if (!showResult.knownUser)
                    {
                        errorMessageDetail = String.Format("User {0} is not enrolled with Duo.  Please contact your administrator.", duoUsername);
                        errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Unknown, errorMessageDetail);
                    } else if (showResult.cancelled) {
                        errorMessageDetail = String.Format("User {0} cancelled authentication.", duoUsername);
                        errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Cancel, errorMessageDetail);
                    } else {
                        errorMessageDetail = String.Format("User {0} could not be authenticated by Duo.", duoUsername);
                        errorMessage = GetEpicErrorMessage(EpicErrorMessageType.Generic, errorMessageDetail);
                    }
                    globalLogger.WriteLine("Result:  Deny.  {0}", errorMessageDetail);
                }

                globalLogger.WriteLine("Perform Action complete.", LogLevel.Info);
            } catch (PerformActionValidationException e) {
                errorMessage = e.errorMessage;
                globalLogger.WriteLine(e.errorMessageDetail, LogLevel.Info);
                EpicUtil.Gui.ShowMessageBoxOverActiveWindow(e.errorMessageDetail, ErrorMessageCaption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                globalLogger.WriteLine("Perform Action failure {0}.", e.errorMessage);
            }

            return resultInfo;
        }

        public void StopAction() {
            globalLogger.WriteLine("StopAction called", LogLevel.Info);            
        }

        /// <summary>
        /// The host is never asked to retry, whatever the login result.
        /// </summary>
        public void LoginResult(bool result, Int32 resultCode, out bool tryAgain) {
            tryAgain = false;            
        }

        /// <summary>
        /// The configuration is left set, so a later Initialize on the same instance takes the
        /// already-initialized branch.
        /// </summary>
        public void Destroy() {
            epicHost = null;
            globalLogger.Dispose();
        }

        /// <summary>
        /// Builds the host's error format: the category name, a BEL character (U+0007), then the
        /// description. For example Cancel with "User x cancelled authentication." gives "Cancel",
        /// BEL, then that sentence. Any value outside the five enum members throws
        /// ArgumentException.
        /// </summary>
        private string GetEpicErrorMessage(EpicErrorMessageType type, string description) {
            const string Mask = "{0}\u0007{1}";
            string message;

            switch (type) {
                case EpicErrorMessageType.Cancel:
                    message = "Cancel";
                    break;

                case EpicErrorMessageType.Fault:
                    message = "Fault";
                    break;

                case EpicErrorMessageType.Generic:
                    message = "Generic";
                    break;

                case EpicErrorMessageType.Mismatch:
                    message = "Mismatch";
                    break;

                case EpicErrorMessageType.Unknown:
                    message = "Unknown";
                    break;

                default:
                    throw new ArgumentException("type");
            }

            return string.Format(Mask, message, description);
        }
    }
    /// <summary>
    /// Carries both the host-formatted message and the plain detail, so the catch in PerformAction
    /// can return the first and log and display the second.
    /// </summary>
    class PerformActionValidationException : Exception
    {
        public string errorMessage { get; }
        public string errorMessageDetail { get; }

        public PerformActionValidationException(string errorMessage, string errorMessageDetail)
        {
            this.errorMessage = errorMessage;
            this.errorMessageDetail = errorMessageDetail;
        }
    }
}
