/* Stand-in for ComponentSpace.SAML2 (commercial): the members SAMLLogin calls */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Configuration;
using ComponentSpace.SAML2.Utility;

namespace ComponentSpace.SAML2.Configuration
{
    public class PartnerIdentityProviderConfiguration
    {
        public String Name;
        public Boolean SignAuthnRequest;
        public String SingleSignOnServiceUrl;
        public String SingleLogoutServiceUrl;
        public String PartnerCertificateFile;
    }

    public class LocalServiceProviderConfiguration
    {
        public String Name;
        public String AssertionConsumerServiceUrl;
        public String LocalCertificateFile;
        public String LocalCertificatePassword;
    }

    public class SAMLConfiguration
    {
        public Dictionary<String, PartnerIdentityProviderConfiguration> PartnerIdentityProviders = new Dictionary<String, PartnerIdentityProviderConfiguration>();

        public LocalServiceProviderConfiguration LocalServiceProviderConfiguration;

        public void AddPartnerIdentityProvider(PartnerIdentityProviderConfiguration config)
        {
            PartnerIdentityProviders[config.Name] = config;
        }
    }
}

namespace ComponentSpace.SAML2.Utility
{
    public class SAMLHttpContext
    {
        public String AuthnRequestID;
        public String NameID;
    }
}

namespace ComponentSpace.SAML2.Assertions
{
    public class AttributeValue
    {
        public Object Data;
    }

    public class SAMLAttribute
    {
        public String Name;
        public List<AttributeValue> Values;
    }
}

namespace ComponentSpace.SAML2
{
    public static class SAMLController
    {
        public static SAMLConfiguration Configuration;
    }

    public static class SAML
    {
        public static SAMLHttpContext HttpContext;
    }

    public class SAMLHttpResponse
    {
        public String URL;
    }

    public class SAMLHttpRequest
    {
        public XmlElement Message;
        public String RelayState;

        public SAMLHttpRequest(XmlElement message, String relayState, Boolean isRedirect, String sigAlg, String signature)
        {
            Message = message;
            RelayState = relayState;
        }
    }

    public static class SAMLServiceProvider
    {
        private const String Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";

        private static PartnerIdentityProviderConfiguration Partner(String partnerIdP)
        {
            return SAMLController.Configuration.PartnerIdentityProviders[partnerIdP];
        }

        public static void InitiateSSO(SAMLHttpResponse response, String relayState, String partnerIdP)
        {
            SAML.HttpContext.AuthnRequestID = Redirect(response, "AuthnRequest", Partner(partnerIdP).SingleSignOnServiceUrl, partnerIdP,
                new XAttribute("AssertionConsumerServiceURL", SAMLController.Configuration.LocalServiceProviderConfiguration.AssertionConsumerServiceUrl));
        }

        public static void ReceiveSSO(SAMLHttpRequest request, out Boolean isInResponseTo, out String partnerIdP, out String authnContext, out String userName, out SAMLAttribute[] attributes, out String relayState)
        {
            XmlElement response = request.Message;
            XmlElement assertion = response["Assertion", Assertion];
            partnerIdP = response["Issuer", Assertion]?.InnerText;
            X509Certificate2 certificate = new X509Certificate2(Partner(partnerIdP).PartnerCertificateFile);
            if (!IsSigned(response, certificate) && !IsSigned(assertion, certificate))
            {
                throw new CryptographicException("Unsigned SAML response");
            }
            isInResponseTo = response.GetAttribute("InResponseTo") == SAML.HttpContext.AuthnRequestID;
            userName = SAML.HttpContext.NameID = assertion["Subject", Assertion]?["NameID", Assertion]?.InnerText;
            authnContext = assertion["AuthnStatement", Assertion]?["AuthnContext", Assertion]?["AuthnContextClassRef", Assertion]?.InnerText;
            attributes = assertion["AttributeStatement", Assertion]?.ChildNodes.Cast<XmlElement>().Select(attribute => new SAMLAttribute
            {
                Name = attribute.GetAttribute("Name"),
                Values = attribute.ChildNodes.Cast<XmlElement>()
                    .Select(value => new AttributeValue { Data = value.GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance") == "true" ? null : value.InnerText }).ToList()
            }).ToArray();
            relayState = request.RelayState;
        }

        public static Boolean CanSLO(String partnerIdP)
        {
            return !String.IsNullOrEmpty(Partner(partnerIdP).SingleLogoutServiceUrl);
        }

        public static void InitiateSLO(SAMLHttpResponse response, String logoutReason, String relayState, String partnerIdP)
        {
            Redirect(response, "LogoutRequest", Partner(partnerIdP).SingleLogoutServiceUrl, partnerIdP, new XElement(XName.Get("NameID", Assertion), SAML.HttpContext.NameID));
        }

        /* true where the element's own signature verifies */
        private static Boolean IsSigned(XmlElement element, X509Certificate2 certificate)
        {
            XmlElement signature = element?["Signature", SignedXml.XmlDsigNamespaceUrl];
            if (signature == null)
            {
                return false;
            }
            SignedXml signedXml = new SignedXml(element);
            signedXml.LoadXml(signature);
            return ((Reference)signedXml.SignedInfo.References[0]).Uri == "#" + element.GetAttribute("ID") && signedXml.CheckSignature(certificate, true);
        }

        /* sends a request by HTTP-Redirect; returns its ID */
        private static String Redirect(SAMLHttpResponse response, String name, String url, String partnerIdP, Object content)
        {
            LocalServiceProviderConfiguration sp = SAMLController.Configuration.LocalServiceProviderConfiguration;
            String id = "_" + Guid.NewGuid().ToString("N");
            XElement message = new XElement(XName.Get(name, "urn:oasis:names:tc:SAML:2.0:protocol"), new XAttribute("ID", id), new XAttribute("Version", "2.0"),
                new XAttribute("IssueInstant", DateTime.UtcNow.ToString("s") + "Z"), new XAttribute("Destination", url),
                new XElement(XName.Get("Issuer", Assertion), sp.Name), content);
            MemoryStream deflated = new MemoryStream();
            using (DeflateStream deflate = new DeflateStream(deflated, CompressionMode.Compress))
            {
                message.Save(deflate, SaveOptions.DisableFormatting);
            }
            String query = "SAMLRequest=" + Uri.EscapeDataString(Convert.ToBase64String(deflated.ToArray()));
            if (Partner(partnerIdP).SignAuthnRequest)
            {
                query += "&SigAlg=" + Uri.EscapeDataString(SignedXml.XmlDsigRSASHA256Url);
                RSA key = new X509Certificate2(sp.LocalCertificateFile, sp.LocalCertificatePassword).GetRSAPrivateKey();
                query += "&Signature=" + Uri.EscapeDataString(Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(query), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
            }
            response.URL = url + "?" + query;
            return id;
        }
    }
}
