/* Tests of SAMLLogin's jobs */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Sellalor;
using Xunit;

public class SAMLLoginTests
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so every test starts from a freshly
    /// configured SAMLLogin.
    /// </summary>
    private SAMLLogin login = new SAMLLogin();

    public SAMLLoginTests()
    {
        // "idp" signs its requests and has a logout URL, while "idp2" has no logout URL. Both
        // trust idp.cer, whose key in idp.pfx is what Response signs with.
        login.SetPartnerConfiguration("idp", true, "https://idp/sso", "https://idp/slo", "idp.cer");
        login.SetPartnerConfiguration("idp2", false, "https://idp2/sso", null, "idp.cer");
        login.SetServiceConfiguration("sp", "https://sp/acs", "sp.pfx", "test");
        login.FinalizeConfiguration();
    }

    /* a redirect URL's request */
    private static XmlDocument Request(String url)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(new DeflateStream(new MemoryStream(Convert.FromBase64String(Uri.UnescapeDataString(url.Split('=', '&')[1]))), CompressionMode.Decompress));
        return doc;
    }

    /* a Response signed by the IdP */
    private static String Response(String inResponseTo, String assertion)
    {
        XmlDocument doc = new XmlDocument();
        // The inResponseTo and assertion text are spliced into the XML unescaped. The Response's
        // ID 'r' is what the "#r" reference signs.
        doc.LoadXml("<Response xmlns='urn:oasis:names:tc:SAML:2.0:protocol' xmlns:s='urn:oasis:names:tc:SAML:2.0:assertion' xmlns:i='http://www.w3.org/2001/XMLSchema-instance' ID='r' InResponseTo='"
            + inResponseTo + "'><s:Issuer>idp</s:Issuer><s:Assertion>" + assertion + "</s:Assertion></Response>");
        SignedXml signedXml = new SignedXml(doc) { SigningKey = new X509Certificate2("idp.pfx", "test").GetRSAPrivateKey() };
        Reference reference = new Reference("#r");
        // The enveloped transform leaves the Signature element out of the digest, so appending it
        // inside the signed Response does not break verification.
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signedXml.AddReference(reference);
        signedXml.ComputeSignature();
        doc.DocumentElement.AppendChild(signedXml.GetXml());
        return doc.OuterXml;
    }

    private String Receive(String response)
    {
        // ReceiveSSO is given the Response as the Base64 of its UTF-8 bytes.
        return login.ReceiveSSO(Convert.ToBase64String(Encoding.UTF8.GetBytes(response)));
    }

    private String SignIn()
    {
        // The Response answers the ID of the AuthnRequest that this same login just issued, so it
        // matches. It names alice and has one attribute with a value plus a nil value, and one
        // attribute with no values.
        return Response(Request(login.InitSSO("idp")).DocumentElement.GetAttribute("ID"), "<s:Subject><s:NameID>alice</s:NameID></s:Subject><s:AuthnStatement><s:AuthnContext><s:AuthnContextClassRef>pw</s:AuthnContextClassRef></s:AuthnContext></s:AuthnStatement>"
            + "<s:AttributeStatement><s:Attribute Name='role'><s:AttributeValue>admin</s:AttributeValue><s:AttributeValue i:nil='true'/></s:Attribute><s:Attribute Name='none'/></s:AttributeStatement>");
    }

    [Fact]
    public void InitSSO_RedirectsASignedAuthnRequest()
    {
        String url = login.InitSSO("idp");
        XmlElement request = Request(url).DocumentElement;
        Assert.StartsWith("https://idp/sso?", url);
        Assert.Equal("sp", request.GetElementsByTagName("Issuer")[0].InnerText);
        Assert.Equal("https://sp/acs", request.GetAttribute("AssertionConsumerServiceURL"));
        // The split gives the base URL, SAMLRequest, SigAlg and Signature. The signed text is the
        // middle two parameters joined by '&', and Substring(10) drops "Signature=".
        String[] query = url.Split('?', '&');
        Assert.True(new X509Certificate2("sp.cer").GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(query[1] + "&" + query[2]),
            Convert.FromBase64String(Uri.UnescapeDataString(query[3].Substring(10))), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void ReceiveSSO_ReturnsTheSignedInUser()
    {
        String response = SignIn();
        // The nil AttributeValue is absent from role's list, and "none", which has no values, maps
        // to null.
        Assert.Equal("{\"isInResponseTo\":true,\"partnerIdP\":\"idp\",\"authnContext\":\"pw\",\"userName\":\"alice\",\"attributes\":{\"role\":[\"admin\"],\"none\":null},\"targetUrl\":\"~/\"}",
            Receive(response));
        // An empty InResponseTo doesn't match the request ID, and an empty assertion yields empty
        // strings and null attributes.
        Assert.Equal("{\"isInResponseTo\":false,\"partnerIdP\":\"idp\",\"authnContext\":\"\",\"userName\":\"\",\"attributes\":null,\"targetUrl\":\"~/\"}",
            Receive(Response("", "")));
        // Editing the name after signing changes the digest, so the signature check throws.
        Assert.Throws<CryptographicException>(() => Receive(response.Replace("alice", "eve")));
    }

    [Fact]
    public void InitSLO_RedirectsALogoutRequestForTheUser()
    {
        // Receiving a sign-in first gives InitSLO a user, whose NameID then goes into the
        // LogoutRequest.
        Receive(SignIn());
        String url = login.InitSLO("idp");
        Assert.StartsWith("https://idp/slo?", url);
        Assert.Equal("alice", Request(url).GetElementsByTagName("NameID")[0].InnerText);
        // idp2 was configured with no logout URL, so InitSLO returns an empty string rather than a
        // URL.
        Assert.Equal("", login.InitSLO("idp2"));
    }
}
