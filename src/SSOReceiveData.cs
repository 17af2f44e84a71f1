/*
 * Holds one received SSO result, filled by ReceiveSSO and serialized to JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;

internal class SSOReceiveData
{
    public Boolean isInResponseTo;
    public String partnerIdP;
    public String authnContext;
    public String userName;
    /// <summary>
    /// Attribute with no values maps to null.
    /// </summary>
    public IDictionary<String,String[]> attributes;
    public String targetUrl;
}
