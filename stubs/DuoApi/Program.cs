// Stand-in for the Duo service, for trying the program and for its tests on this machine: an
// HttpListener on 127.0.0.1 that checks each request's signature with the IKey and SKey it is
// given and answers check, preauth and auth for the users in a file ("username passcode" a line).
// A listed user's push is allowed: the stand-in takes the place of the user's phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DuoApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: DuoApi.exe <port> <ikey> <skey> <users file>");
                Environment.Exit(2);
            }
            Start(int.Parse(args[0]), args[1], args[2], args[3]);
            Console.WriteLine("Duo service stand-in on http://127.0.0.1:{0}/; Ctrl+C stops it.", args[0]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public static HttpListener Start(int port, string iKey, string sKey, string usersFile)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            listener.BeginGetContext(Serve, Tuple.Create(listener, iKey, sKey, usersFile));
            return listener;
        }

        private static void Serve(IAsyncResult asyncResult)
        {
            var state = (Tuple<HttpListener, string, string, string>)asyncResult.AsyncState;
            HttpListenerContext context;
            try
            {
                context = state.Item1.EndGetContext(asyncResult);
            }
            catch (Exception)
            {
                return; // stopped
            }
            state.Item1.BeginGetContext(Serve, state);
            using (context.Response)
            {
                int status = 200;
                object body;
                try
                {
                    body = Answer(context.Request, state.Item2, state.Item3, File.ReadAllLines(state.Item4), ref status);
                }
                catch (Exception e)
                {
                    status = 500;
                    body = new { stat = "FAIL", code = 50000, message = e.Message };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        private static object Answer(HttpListenerRequest request, string iKey, string sKey, string[] users, ref int status)
        {
            string query;
            if (request.HttpMethod == "POST")
            {
                using (var reader = new StreamReader(request.InputStream))
                {
                    query = reader.ReadToEnd();
                }
            }
            else
            {
                query = request.Url.Query.TrimStart('?');
            }
            var parameters = query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p.Length > 1 ? p[1] : ""));
            string canonicalQuery = string.Join("&", parameters.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            string canonical = string.Join("\n", request.Headers["Date"], request.HttpMethod, request.Url.Authority.ToLowerInvariant(), request.Url.AbsolutePath, canonicalQuery);
            string expected;
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(sKey)))
            {
                expected = iKey + ":" + BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Replace("-", "").ToLowerInvariant();
            }
            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Basic ") || Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))) != expected)
            {
                status = 401;
                return new { stat = "FAIL", code = 40103, message = "Invalid signature in request credentials" };
            }

            string username;
            parameters.TryGetValue("username", out username);
            // The passcode of the listed user, or null for one that is not listed.
            string passcode = users.Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == 2 && fields[0] == username).Select(fields => fields[1]).FirstOrDefault();
            switch (request.Url.AbsolutePath)
            {
                case "/auth/v2/check":
                    return Ok(new { time = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                case "/auth/v2/preauth":
                    if (passcode == null)
                    {
                        return Ok(new { result = "enroll", status_msg = "Enroll an authentication device." });
                    }
                    // Every listed user gets this one fixed phone, where the real service lists
                    // the devices that user has enrolled.
                    var device = new { device = "DP0000000000000000001", type = "phone", display_name = "Phone", capabilities = new[] { "push", "passcode" } };
                    return Ok(new { result = "auth", status_msg = "Account is active", devices = new[] { device } });
                case "/auth/v2/auth":
                    string factor, given, audience;
                    parameters.TryGetValue("factor", out factor);
                    parameters.TryGetValue("passcode", out given);
                    parameters.TryGetValue("saml_audience", out audience);
                    // Only push and passcode can allow here; the real service also takes other
                    // factors such as auto, phone and sms, which this stub always denies.
                    bool allow = passcode != null && (factor == "push" || (factor == "passcode" && given == passcode));
                    var response = new Dictionary<string, object> { { "result", allow ? "allow" : "deny" }, { "status_msg", allow ? "Success. Logging you in..." : "Login request denied." } };
                    if (allow && audience != null)
                    {
                        response["saml_response"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(SamlResponse(request.Url, username, audience)));
                    }
                    return Ok(response);
                default:
                    status = 404;
                    return new { stat = "FAIL", code = 40400, message = "Resource not found" };
            }
        }

        private static object Ok(object response)
        {
            return new { stat = "OK", response };
        }

        /// <summary>
        /// An unsigned SAML 2.0 response whose assertion names the user and the audience.
        /// </summary>
        private static string SamlResponse(Uri issuer, string username, string audience)
        {
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            return string.Format(
                "<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_{0}\" Version=\"2.0\" IssueInstant=\"{1}\">" +
                "<samlp:Status><samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\"/></samlp:Status>" +
                "<saml:Assertion ID=\"_{2}\" Version=\"2.0\" IssueInstant=\"{1}\"><saml:Issuer>{3}</saml:Issuer>" +
                "<saml:Subject><saml:NameID>{4}</saml:NameID></saml:Subject>" +
                "<saml:Conditions><saml:AudienceRestriction><saml:Audience>{5}</saml:Audience></saml:AudienceRestriction></saml:Conditions>" +
                "</saml:Assertion></samlp:Response>",
                Guid.NewGuid().ToString("N"), now, Guid.NewGuid().ToString("N"), SecurityElement.Escape(issuer.GetLeftPart(UriPartial.Authority)),
                SecurityElement.Escape(username), SecurityElement.Escape(audience));
        }
    }
}
