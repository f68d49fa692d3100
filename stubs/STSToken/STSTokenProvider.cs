// Stand-in for the STS token provider (the STS is a sign-in service and is not here): it accepts
// any password but an empty one and makes the SAML 2.0 assertion from its inputs, unsigned.
using System;
using System.IdentityModel.Tokens;
using System.IO;
using System.Xml;
using LanveTec.ENMarket.STSInterface;

namespace STSToken
{
    public class STSTokenProvider : ISTSToken
    {
        private const string SAML2 = "urn:oasis:names:tc:SAML:2.0:assertion";

        /// <summary>
        /// Null for an empty password, else the assertion: subject the user, issuer the endpoint,
        /// audience the service id, valid for lifeTime minutes.
        /// </summary>
        public string GetSAMLTokenSerialized(string username, string password, string serviceEndpoint, string serviceId, double lifeTime) {
            if (string.IsNullOrEmpty(password))
                return null;
            DateTime now = DateTime.UtcNow;
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true })) {
                writer.WriteStartElement("saml", "Assertion", SAML2);
                writer.WriteAttributeString("ID", "_" + Guid.NewGuid().ToString("N"));
                writer.WriteAttributeString("IssueInstant", XmlConvert.ToString(now, XmlDateTimeSerializationMode.Utc));
                writer.WriteAttributeString("Version", "2.0");
                writer.WriteElementString("Issuer", SAML2, serviceEndpoint);
                writer.WriteStartElement("Subject", SAML2);
                writer.WriteElementString("NameID", SAML2, username);
                writer.WriteEndElement();
                writer.WriteStartElement("Conditions", SAML2);
                writer.WriteAttributeString("NotOnOrAfter", XmlConvert.ToString(now.AddMinutes(lifeTime), XmlDateTimeSerializationMode.Utc));
                writer.WriteStartElement("AudienceRestriction", SAML2);
                writer.WriteElementString("Audience", SAML2, serviceId);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        public SecurityToken GetSAMLToken(string username, string password, string stsEndpoint, string serviceId, double lifeTime) {
            throw new NotSupportedException();
        }

        public SecurityToken GetSAMLTokenToActAs(string username, string password, SecurityToken token, string stsEndpoint, string serviceId, double lifeTime) {
            throw new NotSupportedException();
        }

        public SecurityToken GetSAMLTokenDeserialized(string strToken) {
            throw new NotSupportedException();
        }

        public string GetSAMLTokenToActAsSerialized(string username, string password, SecurityToken token, string stsEndpoint, string serviceId, double lifeTime) {
            throw new NotSupportedException();
        }
    }
}
