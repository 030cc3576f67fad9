/*
 * Drives an AuthenticationDevice through one user login from the command line: Initialize with
 * this class as the host, then PrepareAction, then PerformAction with the user ID, the parent
 * window handle and an optional SAML audience, then LoginResult and Destroy. It prints what the
 * device asks for and every result entry. The exit code is 0 on success, 1 when any step fails,
 * and 2 for wrong usage.
 */
using Duo.Epic;
using Epic.Core.Authentication.AuthenticationCommon;
using Epic.Core.Authentication.AuthenticationInterfaces;
using System;
using System.Collections.Generic;

namespace EpicHost {
    /// <summary>
    /// The host's part: loads the device and has it log a user in, printing what it answers.
    /// </summary>
    class Program : IAuthenticationHostNET {
        [STAThread]
        static int Main(string[] args) {
            if (args.Length < 2 || args.Length > 3) {
                Console.Error.WriteLine("usage: EpicHost.exe <UserID> <ParentWindowHandle> [<SAMLAudience>]");
                return 2;
            }
            var device = new AuthenticationDevice();
            string errorMessage;
            bool persistent, failed, tryAgain;
            Dictionary<string, AuthDataRequirement> neededInfo;
            if (!device.Initialize(new Program(), new Dictionary<string, string>(), out errorMessage, out persistent)) {
                Console.WriteLine("Initialize failed: {0}", Printable(errorMessage));
                return 1;
            }
            // neededInfo names the entries that PerformAction expects in requestedInfo.
            if (!device.PrepareAction(AuthenticationObject.User, AuthenticationAction.Login, new Dictionary<string, string>(), out neededInfo, out errorMessage)) {
                Console.WriteLine("PrepareAction failed: {0}", Printable(errorMessage));
                return 1;
            }
            Console.WriteLine("Asked for: {0}", string.Join(", ", neededInfo.Keys));
            var requestedInfo = new Dictionary<string, string> { { "UserID", args[0] }, { "ParentWindowHandle", args[1] } };
            if (args.Length > 2) {
                requestedInfo["SAMLAudience"] = args[2];
            }
            // DomainName is given the current Windows user name only when the device asks for it.
            if (neededInfo.ContainsKey("DomainName")) {
                requestedInfo["DomainName"] = Environment.UserName;
            }
            var resultInfo = device.PerformAction(AuthenticationObject.User, AuthenticationAction.Login, requestedInfo, out failed, out errorMessage);
            Console.WriteLine("failed: {0}", failed);
            Console.WriteLine("errorMessage: {0}", Printable(errorMessage));
            foreach (var entry in resultInfo) {
                Console.WriteLine("{0} = {1}", entry.Key, entry.Value);
            }
            // The outcome is reported back to the device before it is destroyed; tryAgain is not
            // read.
            device.LoginResult(!failed, 0, out tryAgain);
            device.Destroy();
            return failed ? 1 : 0;
        }

        /// <summary>
        /// The type and text of an error message are joined by BEL, shown here as " | ".
        /// </summary>
        static string Printable(string errorMessage) {
            return errorMessage?.Replace("\u0007", " | ");
        }
    }
}
