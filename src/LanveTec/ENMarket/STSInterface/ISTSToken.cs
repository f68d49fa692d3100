/*
 * Declares what a token provider loaded by Utils must offer: getting SAML tokens for a user, or
 * acting as a given token, as SecurityToken objects or serialized strings, and deserializing a
 * token string. Authenticator calls only GetSAMLTokenSerialized.
 */
using System.IdentityModel.Tokens;

namespace LanveTec.ENMarket.STSInterface
{
    public interface ISTSToken
    {
        SecurityToken GetSAMLToken(string username, string password, string stsEndpoint, string serviceId, double lifeTime);
        SecurityToken GetSAMLTokenToActAs(string username, string password, SecurityToken token, string stsEndpoint, string serviceId, double lifeTime);
        SecurityToken GetSAMLTokenDeserialized(string strToken);
        string GetSAMLTokenSerialized(string username, string password, string serviceEndpoint, string serviceId, double lifeTime);
        string GetSAMLTokenToActAsSerialized(string username, string password, SecurityToken token, string stsEndpoint, string serviceId, double lifeTime);
    }
}
