// Stand-in for .NET Framework's Saml2SecurityTokenHandler (System.IdentityModel), which Mono lacks;
// Duo.Epic.csproj compiles it in place of that assembly off Windows. It only tells whether the
// reader stands on a SAML 2.0 assertion.
using System.Xml;

namespace System.IdentityModel.Tokens
{
    public class Saml2SecurityTokenHandler
    {
        public bool CanReadToken(XmlReader reader)
        {
            return reader != null && reader.IsStartElement("Assertion", "urn:oasis:names:tc:SAML:2.0:assertion");
        }
    }
}
