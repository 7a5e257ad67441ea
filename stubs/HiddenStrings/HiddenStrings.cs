// Stand-in for the product's hidden-string tables (the id lookups StringLookup.Boxer.GetString,
// ResourceManagerHost.DeviceNameTable.GetString, ResourceStrings.Converter.GetResource,
// LocDB.Message and the loader Host.Bootstrapper.LoadLibrary). It decodes nothing: an id gives the
// value of the environment variable HIDDEN_STRING_<id> when a run sets one, else the placeholder
// "#<id>".
using System;

namespace HiddenStrings
{
    public static class Table
    {
        public static string Get(int id)
        {
            return Environment.GetEnvironmentVariable("HIDDEN_STRING_" + id) ?? ("#" + id);
        }
    }
}

namespace StringLookup
{
    public static class Boxer
    {
        public static object GetString(int id) { return HiddenStrings.Table.Get(id); }
    }
}

namespace ResourceManagerHost
{
    public static class DeviceNameTable
    {
        public static object GetString(int id) { return HiddenStrings.Table.Get(id); }
    }
}

namespace ResourceStrings
{
    public static class Converter
    {
        public static string GetResource(int id) { return HiddenStrings.Table.Get(id); }
    }
}

namespace Host
{
    public static class Bootstrapper
    {
        // The hidden strings need no loading here.
        public static void LoadLibrary() { }
    }
}

public static class LocDB
{
    public static string Message(int id) { return HiddenStrings.Table.Get(id); }
}
