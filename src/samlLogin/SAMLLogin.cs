using System;
using System.Collections.Generic;
using System.Text;
using ComponentSpace.SAML2;
using ComponentSpace.SAML2.Configuration;
using ComponentSpace.SAML2.Utility;
using System.Web;
using System.Xml;
using System.Web.Script.Serialization;
using ComponentSpace.SAML2.Assertions;

namespace Sellalor
{
    [System.Runtime.InteropServices.ComVisible(true)]  // Expose to COM interop
    public class SAMLLogin
    {
        private SAMLConfiguration samlConfiguration;

        /* constructor */
        public SAMLLogin()
        {
            // SAMLHttpContext: Creates a HttpContext instance when and Apache mod_mono context is being used.
            // Code that executes in the mod_mono environment can use this class to create a HttpContext, 
            //    enabling our SAML classes to execute in this environment
            SAML.HttpContext = new SAMLHttpContext();
            // Partners and the local provider accumulate here and take effect only when
            // FinalizeConfiguration is called.
            samlConfiguration = new SAMLConfiguration();
        }

        /* set provider */
        public void SetPartnerConfiguration(String AIdentityProviderUrl, Boolean ASignAuthnRequest, String SSOUrl, String SLOUrl, String APartnerCertificateFile)
        {
            PartnerIdentityProviderConfiguration idpConfig = new PartnerIdentityProviderConfiguration
               {
                   Name = AIdentityProviderUrl,
                   SignAuthnRequest = ASignAuthnRequest,
                   SingleSignOnServiceUrl = SSOUrl,
                   SingleLogoutServiceUrl = SLOUrl,
                   PartnerCertificateFile = APartnerCertificateFile
               };
            samlConfiguration.AddPartnerIdentityProvider(idpConfig);
        }

        /* set service */
        public void SetServiceConfiguration(String AProviderName, String AAssertionConsumerServiceUrl, String ALocalCertificateFile, String ALocalCertificatePassword)
        {
            LocalServiceProviderConfiguration localServiceConfig = new LocalServiceProviderConfiguration
               {
                   Name = AProviderName,
                   AssertionConsumerServiceUrl = AAssertionConsumerServiceUrl,
                   LocalCertificateFile = ALocalCertificateFile,
                   LocalCertificatePassword = ALocalCertificatePassword
               };
            samlConfiguration.LocalServiceProviderConfiguration = localServiceConfig;
        }

        /* 最后确定 */
        public void FinalizeConfiguration()
        {
            // This replaces the process-wide controller configuration, so call it after every
            // partner and the service are set.
            SAMLController.Configuration = samlConfiguration;
        }

        /* 问, 发起 SSO */
        public String InitSSO(String partnerIdP)
        { // Request SSO with the specified partner IdP.
            SAMLHttpResponse response = new SAMLHttpResponse();
            // InitiateSSO fills the response in place, and the redirect URL is read from it
            // afterwards.
            SAMLServiceProvider.InitiateSSO(response, null, partnerIdP);
            return response.URL;
        }

        /* 处理 SSO */
        public String ReceiveSSO(String samlMessage)
        { // Process SSO

            // Malformed base64 throws FormatException here, and malformed XML throws XmlException
            // at LoadXml. Neither is caught in this method.
            byte[] documentBytes = Convert.FromBase64String(samlMessage);  // Convert.FromBase64String returns a byte array containing the results
            XmlDocument doc = new XmlDocument();
            // With no resolver, external entities and DTD references in the incoming message are
            // not fetched.
            doc.XmlResolver = null;
            doc.LoadXml(System.Text.Encoding.UTF8.GetString(documentBytes));
            SAMLHttpRequest request = new SAMLHttpRequest(doc.DocumentElement, null, false, null, null);
            SSOReceiveData ssoData = new SSOReceiveData();
            SAMLAttribute[] samlAttributes = null; // out param
            //
            // Pass SSO info directly as out params
            //
            SAMLServiceProvider.ReceiveSSO(request,
                                           out ssoData.isInResponseTo,
                                           out ssoData.partnerIdP,
                                           out ssoData.authnContext,
                                           out ssoData.userName,
                                           out samlAttributes,
                                           out ssoData.targetUrl);

            // Identity provider gave us a SAML attribute store -- output those
            if (samlAttributes != null)
            {
                // First, we do some post-processing on the SAMLAttributes into simple map (string,string[])
                //    1. null values are skipped
                //    2. if an attributes has values, collate them into a new string array
                ssoData.attributes = new Dictionary<String,String[]>();
                // Indexer assignment means a later attribute with a repeated name replaces the
                // earlier one.
                foreach (SAMLAttribute attr in samlAttributes)
                {
                    String attrName = attr.Name;
                    if (attr.Values.Count > 0)
                    {
                        // The first pass counts non-null values so the array has no null slots.
                        // For example, three values with one null give a length-2 array.
                        int validValueCount = 0;
                        for (int i = 0; i < attr.Values.Count; i++)
                        {
                            if (attr.Values[i].Data != null)
                                validValueCount++;
                        }
                        ssoData.attributes[attrName] = new String[validValueCount];
                        validValueCount = 0; // reset & use as new index for inserting fields into our string array
                        for (int j = 0; j < attr.Values.Count; j++)
                        {
                            if (attr.Values[j].Data != null)
                            {
                                ssoData.attributes[attrName][validValueCount] = attr.Values[j].Data.ToString();
                                validValueCount++;
                            }
                        }
                    }
                    else
                    {
                        // An attribute with no values becomes null rather than an empty array.
                        ssoData.attributes[attrName] = null;
                    }
                }
            }

            // Nulls are replaced so the JSON always carries strings for these fields. "~/" stands
            // for the application root.
            if (ssoData.targetUrl == null)
            {
                ssoData.targetUrl = "~/";
            }
            if (ssoData.partnerIdP == null)
            {
                ssoData.partnerIdP = "";
            }
            // userName may be null if none was given
            if (ssoData.userName == null)
            {
                ssoData.userName = "";
            }
            if (ssoData.authnContext == null)
            {
                ssoData.authnContext = "";
            }

            // output targetUrl, partnerIdP, userName, authnContext
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // If the IdP sent no attributes, "attributes" serializes as null.
            return serializer.Serialize(ssoData); // return a JSON string
        }

        /* 问, 发起 SLO */
        public String InitSLO(String partnerIdP)
        { // Request SLO with the specified partner IdP.
            // An empty string means no logout redirect, and callers must check for it.
            if (SAMLServiceProvider.CanSLO(partnerIdP))
            {
                SAMLHttpResponse response = new SAMLHttpResponse();
                SAMLServiceProvider.InitiateSLO(response, null, null, partnerIdP);
                return response.URL;
            }
            else
            {
                // can't call POST assertion because that requires a handle to a HttpResponse
                return "";
            }
        }

    }
}
