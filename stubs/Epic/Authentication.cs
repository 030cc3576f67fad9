// Stand-in for the host program's own authentication interfaces, which ship with the host and are
// not to be had here: only the members that the device uses.
using System.Collections.Generic;

namespace Epic.Core.Authentication.AuthenticationCommon
{
    public enum AuthenticationObject { User }

    public enum AuthenticationAction { Login }

    public enum AuthDataRequirement { Mandatory }
}

namespace Epic.Core.Authentication.AuthenticationInterfaces
{
    using Epic.Core.Authentication.AuthenticationCommon;

    public interface IAuthenticationHostNET { }

    public interface IAuthenticationNET
    {
        bool Initialize(IAuthenticationHostNET authHostReference, Dictionary<string, string> contextInfo, out string errorMessage, out bool persistent);
        bool PrepareAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> contextInfo, out Dictionary<string, AuthDataRequirement> neededInfo, out string errorMessage);
        Dictionary<string, string> PerformAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> requestedInfo, out bool failed, out string errorMessage);
        void StopAction();
        void Destroy();
    }

    public interface IAuthenticationNETLoginResult
    {
        void LoginResult(bool result, int resultCode, out bool tryAgain);
    }
}
