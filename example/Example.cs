/* Example: calls SAMLLogin as its callers do */
using System;
using System.IO;
using Sellalor;

public static class Example
{
    public static void Main(String[] args)
    {
        SAMLLogin login = new SAMLLogin();
        // FinalizeConfiguration is called after both Set calls and before any Init or Receive
        // call, the same order the tests use.
        login.SetPartnerConfiguration("idp", true, "https://idp.example/sso", "https://idp.example/slo", args[0]);
        login.SetServiceConfiguration("sp", "https://sp.example/acs", args[1], args[2]);
        login.FinalizeConfiguration();
        Console.WriteLine(login.InitSSO("idp"));
        // A fourth argument is optional and names a file whose whole text is passed unchanged to
        // ReceiveSSO.
        if (args.Length > 3)
        {
            Console.WriteLine(login.ReceiveSSO(File.ReadAllText(args[3])));
        }
        Console.WriteLine(login.InitSLO("idp"));
    }
}
