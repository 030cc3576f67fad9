using Duo.Epic;
using DuoUtil.Serialization.Registry;
using Epic.Core.Authentication.AuthenticationCommon;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Security.Tests {
    public class AuthenticationDeviceTests {
        /// <summary>
        /// Out parameters of every test land in these shared statics; this only works because
        /// Harness turns off parallel test runs for the assembly.
        /// </summary>
        static string errorMessage;
        static bool persistent, failed;

        /// <summary>
        /// The device is given no host reference and an empty context; errorMessage becomes the
        /// assertion's failure text, so a failed setup shows the device's own reason.
        /// </summary>
        static AuthenticationDevice Initialized() {
            var device = new AuthenticationDevice();
            Assert.True(device.Initialize(null, new Dictionary<string, string>(), out errorMessage, out persistent), errorMessage);
            return device;
        }

        /// <summary>
        /// The keys follow the order PrepareAction asks for them; with a null audience SAMLAudience
        /// is left out entirely, which the "not configured for Epic Hyperdrive" case relies on.
        /// </summary>
        static Dictionary<string, string> Request(string user, string audience) {
            var requestedInfo = new Dictionary<string, string> { { "UserID", user }, { "ParentWindowHandle", "0" } };
            if (audience != null) {
                requestedInfo["SAMLAudience"] = audience;
            }
            return requestedInfo;
        }

        /// <summary>
        /// Picks "push", "passcode NNN" or "cancel" in the prompt, or closes a window.
        /// </summary>
        static Action<Form> Choose(string choice) {
            // A form without a ComboBox (a message box or the browser window) is just closed, as
            // is the prompt for "cancel". Otherwise the first word picks the factor and the last
            // word fills the TextBox: "passcode 123456" gives "passcode" and "123456", while
            // "push" gives "push" for both.
            return form => {
                var factor = form.Controls.OfType<ComboBox>().SingleOrDefault();
                if (factor == null || choice == "cancel") {
                    form.Close();
                    return;
                }
                factor.SelectedItem = choice.Split(' ')[0];
                form.Controls.OfType<TextBox>().Single().Text = choice.Split(' ').Last();
                ((Button)form.AcceptButton).PerformClick();
            };
        }

        static Dictionary<string, string> Perform(AuthenticationDevice device, Dictionary<string, string> requestedInfo, string choice) {
            Dictionary<string, string> resultInfo = null;
            // PerformAction blocks while its window is open, so it runs inside WithForms, where
            // the timer can reach the prompt; failed and errorMessage come back through the
            // statics.
            Harness.WithForms(() => resultInfo = device.PerformAction(AuthenticationObject.User, AuthenticationAction.Login, requestedInfo, out failed, out errorMessage), Choose(choice));
            return resultInfo;
        }

        [Fact]
        public void InitializeReadsTheSavedSettingsAndRefusesASecondCall() {
            // Each test resets the registry first, because all tests share the machine's settings.
            Harness.Reset();
            var device = Initialized();
            // The second call passes a null context and is expected to fail with exactly one
            // message box.
            var boxes = Harness.WithForms(() => Assert.False(device.Initialize(null, null, out errorMessage, out persistent)));
            Assert.Equal("Generic\u0007The Duo authentication device has already initialized.", errorMessage);
            Assert.Single(boxes);
        }

        [Theory]
        [InlineData("Host")]
        [InlineData("SKey")]
        public void InitializeFailsWhenAValueIsMissingOrUnreadable(string missing) {
            Harness.Reset();
            if (missing == "Host") {
                // Host is removed from the policy key, where Reset put it.
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Duo Security\ValteLix", true).DeleteValue("Host");
            } else {
                // Plain text where the encrypted SKey belongs can't be decrypted, so it stays unset.
                Registry.SetValue(Harness.MachineKey, "SKey", Harness.SKey);
            }
            var boxes = Harness.WithForms(() => Assert.False(new AuthenticationDevice().Initialize(null, null, out errorMessage, out persistent)));
            // The two spaces before "Unable" are part of the expected text.
            string text = "Configuration value " + missing + " was not specified or is missing.  Unable to authenticate to Duo.";
            Assert.Equal("Generic\u0007" + text, errorMessage);
            // WithForms records a message box as caption, ": ", then its text.
            Assert.Equal(new[] { "Duo Authentication Error: " + text }, boxes);
        }

        [Fact]
        public void PrepareActionAsksForTheLoginKeysAndRefusesAnythingElse() {
            Harness.Reset();
            Dictionary<string, AuthDataRequirement> neededInfo = null;
            Assert.True(Initialized().PrepareAction(AuthenticationObject.User, AuthenticationAction.Login, null, out neededInfo, out errorMessage));
            // The default source asks for three keys in this order.
            Assert.Equal(new[] { "UserID", "ParentWindowHandle", "SAMLAudience" }, neededInfo.Keys);

            // EpicUsernameSource 1 adds DomainName as the second key.
            Registry.SetValue(Harness.MachineKey, "EpicUsernameSource", 1);
            Assert.True(Initialized().PrepareAction(AuthenticationObject.User, AuthenticationAction.Login, null, out neededInfo, out errorMessage));
            Assert.Equal(new[] { "UserID", "DomainName", "ParentWindowHandle", "SAMLAudience" }, neededInfo.Keys);

            // 1 lies outside AuthenticationObject, which here has only User (0).
            var boxes = Harness.WithForms(() => Assert.False(Initialized().PrepareAction((AuthenticationObject)1, AuthenticationAction.Login, null, out neededInfo, out errorMessage)));
            Assert.Equal("Generic\u0007Duo Authentication for Epic is only valid for User logins in Direct mode.", errorMessage);
            Assert.Single(boxes);
        }

        [Theory]
        [InlineData("push")]
        [InlineData("passcode 123456")]
        public void PerformActionReturnsTheAssertionOnAnAllow(string choice) {
            Harness.Reset();
            var device = Initialized();
            var resultInfo = Perform(device, Request("alice", "https://epic.example"), choice);
            Assert.False(failed, errorMessage);
            Assert.Equal("1", resultInfo["Validated"]);
            Assert.Equal("alice", resultInfo["UserID"]);
            Assert.StartsWith("<saml:Assertion ", resultInfo["SAMLToken"]);
            Assert.Contains("<saml:Audience>https://epic.example</saml:Audience>", resultInfo["SAMLToken"]);
            Assert.EndsWith("</saml:Assertion>", resultInfo["SAMLToken"]);

            bool tryAgain;
            // After a success the test calls the rest of the host's sequence and expects no retry.
            device.StopAction();
            device.LoginResult(true, 0, out tryAgain);
            device.Destroy();
            Assert.False(tryAgain);
        }

        /// <summary>
        /// Cases: a wrong passcode; bob, who is not in the users file, so preauth answers "enroll";
        /// a cancelled prompt; an empty UserID; no SAMLAudience; and a host on port 1 of loopback,
        /// where nothing listens, so the request throws WebException.
        /// </summary>
        [Theory]
        [InlineData(null, "alice", "passcode 000000", "aud", "Generic\u0007User alice could not be authenticated by Duo.")]
        [InlineData(null, "bob", "push", "aud", "Unknown\u0007User bob is not enrolled with Duo.  Please contact your administrator.")]
        [InlineData(null, "alice", "cancel", "aud", "Cancel\u0007User alice cancelled authentication.")]
        [InlineData(null, "", "push", "aud", "Fault\u0007Username key UserID not provided to the Duo authentication device.  Cannot authenticate user.")]
        [InlineData(null, "alice", "push", null, "Generic\u0007Duo is not configured for Epic Hyperdrive. Contact your system administrator for assistance.")]
        [InlineData("http://127.0.0.1:1", "alice", "push", "aud", "Unknown\u0007Error WebException:  ")]
        public void PerformActionFailsSecure(string host, string user, string choice, string audience, string expected) {
            Harness.Reset(host);
            var resultInfo = Perform(Initialized(), Request(user, audience), choice);
            Assert.True(failed);
            // StartsWith, because the WebException text after the prefix varies.
            Assert.StartsWith(expected, errorMessage);
            // A failure is expected to give an empty dictionary, not null.
            Assert.Empty(resultInfo);
        }

        [Fact]
        public void PerformActionRunsTheBrowserWindowWhenTheNativePromptIsOff() {
            Harness.Reset();
            // With EpicUseNativeGui 0 the device shows its browser window instead of the prompt;
            // that window has no ComboBox, so Choose closes it whatever the choice, and this
            // counts as a cancel.
            Registry.SetValue(Harness.MachineKey, "EpicUseNativeGui", 0);
            Perform(Initialized(), Request("alice", "aud"), "close");
            Assert.True(failed);
            Assert.Equal("Cancel\u0007User alice cancelled authentication.", errorMessage);
        }

        [Fact]
        public void DebugSettingsShowTheHostsKeysAndWriteTheLog() {
            // The log is deleted first so the later checks see only this run's file.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Duo Security", "ValteLix.log");
            if (File.Exists(log)) {
                File.Delete(log);
            }
            Harness.Reset();
            Registry.SetValue(Harness.MachineKey, "EpicDebugShowArguments", 1);
            Registry.SetValue(Harness.MachineKey, "EpicEnableDebugLogging", 1);
            var device = Initialized();
            var boxes = Harness.WithForms(() => device.PerformAction(AuthenticationObject.User, AuthenticationAction.Login, Request("bob", "aud"), out failed, out errorMessage));
            // The first box is the diagnostics box, which lists the keys in the order Request
            // added them.
            Assert.Equal("Duo Diagnostics: Epic object type = User, Action = Login\nKeys sent by Epic listed below\n\nUserID = bob\nParentWindowHandle = 0\nSAMLAudience = aud\n", boxes[0]);
            device.Destroy();
            // bob is not enrolled, so the logged result is a deny; the file is read after Destroy.
            Assert.Contains("Result:  Deny.  User bob is not enrolled", File.ReadAllText(log));

            File.Delete(log);
            // With logging off, Initialize and Destroy are expected to create no log file.
            Registry.SetValue(Harness.MachineKey, "EpicEnableDebugLogging", 0);
            Initialized().Destroy();
            Assert.False(File.Exists(log));
        }

        [Fact]
        public void ReadConfigurationIsFailSecureAndItsCloneCopiesEveryValue() {
            Harness.Reset();
            Registry.SetValue(Harness.MachineKey, "EpicUsernameSource", 1);
            Registry.SetValue(Harness.MachineKey, "EpicDebugShowArguments", 1);
            // The starting values are the opposite of the expected ones, so the assertions show
            // that deserializing the machine key and then the policy key replaces both.
            var configuration = new Configuration { permitRememberAuthentication = true, failPolicy = Duo.Authentication.FailPolicy.FailOpen };
            SerializationServices.DeserializeObjectNoThrow(Harness.MachineKey, out configuration, configuration);
            SerializationServices.DeserializeObjectNoThrow(Harness.PolicyKey, out configuration, configuration);
            Assert.False(configuration.permitRememberAuthentication);
            Assert.Equal(Duo.Authentication.FailSecure, configuration.failPolicy);

            configuration.readOnly = true;
            var clone = (Configuration)configuration.Clone();
            // EpicUsernameSource 1 reads as Windows, and EpicUseNativeGui true comes from Reset;
            // readOnly is expected to carry over to the clone.
            Assert.Equal(new object[] { Harness.Host, Harness.IKey, Harness.SKey, EpicUsernameSource.Windows, true, false, true, true },
                new object[] { clone.host, clone.ikey, clone.skey, clone.usernameSource, clone.showEpicArguments, clone.enableDebugLogging, clone.useNativeGui, clone.readOnly });
            // A read-only clone refuses changes by throwing InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => clone.useNativeGui = false);
        }
    }
}
