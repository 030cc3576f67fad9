using System;
using System.Collections.Generic;

namespace Duo.Gui {
    /// <summary>
    /// How a prompt ended: authenticationResult is a deny unless the service allowed, and
    /// nonresultFailure is the exception that stopped the prompt.
    /// </summary>
    public class ShowResult {
        public AuthenticationResult authenticationResult = new AuthenticationResult();
        public Exception nonresultFailure;
        public bool knownUser = true;
        public bool cancelled;

        /// <summary>
        /// The flow of both prompts. Preauth first: an unknown user, an allow or a deny ends there.
        /// Otherwise choose shows the prompt with the factors offered and returns the chosen factor
        /// and passcode, or null for Cancel, and auth runs with them. Any exception ends in
        /// nonresultFailure and a deny (fail secure).
        /// </summary>
        internal static ShowResult Run(ClientBaseConfiguration configuration, string username, string samlAudience, Func<List<string>, Tuple<string, string>> choose) {
            var showResult = new ShowResult();
            try {
                var client = new Authentication(configuration.host, configuration.ikey, configuration.skey, configuration.agentString);
                PreauthResult preauth = client.Preauth(username);
                if (preauth.result == "enroll") {
                    showResult.knownUser = false;
                } else if (preauth.result == "allow" || preauth.result == "deny") {
                    showResult.authenticationResult.allow = preauth.result == "allow";
                } else {
                    Tuple<string, string> choice = choose(preauth.factors);
                    if (choice == null) {
                        showResult.cancelled = true;
                    } else {
                        showResult.authenticationResult = client.Auth(username, choice.Item1, choice.Item2, samlAudience);
                    }
                }
            } catch (Exception e) {
                showResult.nonresultFailure = e;
            }
            return showResult;
        }
    }
}
