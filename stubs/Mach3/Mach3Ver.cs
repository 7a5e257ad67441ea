// Stand-in for the Mach3 host program's version query (Mach3Ver.getMach3Version). Here the host
// is whatever program loads the libraries: the setting MACH3_VERSION if a run sets one, else the
// version of that program's entry assembly.
using System;
using System.Reflection;

public static class Mach3Ver
{
    public static object getMach3Version()
    {
        string setting = Environment.GetEnvironmentVariable("MACH3_VERSION");
        if (!string.IsNullOrEmpty(setting))
            return setting;
        Assembly host = Assembly.GetEntryAssembly();
        return host == null ? "" : host.GetName().Version.ToString();
    }
}
