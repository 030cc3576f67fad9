using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Duo
{
    /// <summary>
    /// The client of the Duo service. Every request is signed with the SKey: HMAC-SHA1 over the
    /// Date header, method, lower-case host, path and sorted URL-encoded parameters, sent as Basic
    /// credentials with the IKey.
    /// </summary>
    public class Authentication
    {
        public enum FailPolicy { FailOpen, FailSecure }

        /// <summary>
        /// An error ends in a deny, never an allow.
        /// </summary>
        public const FailPolicy FailSecure = FailPolicy.FailSecure;

        /// <summary>
        /// Automatic lets the service take the client's address from the connection.
        /// </summary>
        public enum ClientIpSource { Automatic }

        private readonly Uri baseUri;
        private readonly string iKey;
        private readonly string sKey;
        private readonly string agentString;

        /// <summary>
        /// A host with a scheme (http://127.0.0.1:8088) is used as it is, else https://host.
        /// </summary>
        public Authentication(string host, string iKey, string sKey, string agentString)
        {
            baseUri = new Uri(host.Contains("://") ? host : "https://" + host);
            this.iKey = iKey;
            this.sKey = sKey;
            this.agentString = agentString;
        }

        /// <summary>
        /// True only when the service accepts the keys' signature.
        /// </summary>
        public bool Check()
        {
            try
            {
                Call("GET", "/auth/v2/check", new Dictionary<string, string>());
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        public PreauthResult Preauth(string username)
        {
            var response = Call("POST", "/auth/v2/preauth", new Dictionary<string, string> { { "username", username } });
            var result = new PreauthResult { result = (string)response["result"] };
            object devices;
            if (response.TryGetValue("devices", out devices))
            {
                foreach (IDictionary<string, object> device in (IEnumerable)devices)
                {
                    result.factors.AddRange(((IEnumerable)device["capabilities"]).Cast<string>().Except(result.factors));
                }
            }
            return result;
        }

        public AuthenticationResult Auth(string username, string factor, string passcode, string samlAudience)
        {
            var parameters = new Dictionary<string, string> { { "username", username }, { "factor", factor } };
            if (factor == "passcode")
            {
                parameters["passcode"] = passcode ?? "";
            }
            else
            {
                parameters["device"] = "auto";
            }
            if (samlAudience != null)
            {
                parameters["saml_audience"] = samlAudience;
            }
            var response = Call("POST", "/auth/v2/auth", parameters);
            object samlResponse;
            response.TryGetValue("saml_response", out samlResponse);
            return new AuthenticationResult { allow = (string)response["result"] == "allow", samlResponse = samlResponse as string };
        }

        private IDictionary<string, object> Call(string method, string path, Dictionary<string, string> parameters)
        {
            string query = string.Join("&", parameters.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            var request = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, method == "GET" && query != "" ? path + "?" + query : path));
            request.Method = method;
            request.UserAgent = agentString;
            request.Date = DateTime.UtcNow;
            string canonical = string.Join("\n", request.Headers["Date"], method, baseUri.Authority.ToLowerInvariant(), path, query);
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(sKey)))
            {
                string signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Replace("-", "").ToLowerInvariant();
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(iKey + ":" + signature));
            }
            if (method == "POST")
            {
                request.ContentType = "application/x-www-form-urlencoded";
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(query);
                }
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                if (!"OK".Equals(body["stat"]))
                {
                    throw new WebException("The Duo service answered " + body["stat"]);
                }
                return (IDictionary<string, object>)body["response"];
            }
        }
    }

    /// <summary>
    /// result is auth (a factor must be chosen), allow, deny or enroll (an unknown user); factors
    /// are those the user's devices offer.
    /// </summary>
    public class PreauthResult
    {
        public string result;
        public List<string> factors = new List<string>();
    }

    /// <summary>
    /// samlResponse is the base64 SAML response that the service returns on an allow.
    /// </summary>
    public class AuthenticationResult
    {
        public bool allow;
        public string samlResponse;
    }
}
