// Verb profile: mono Examples.exe profile FILE ROOT KEY [VALUE] loads the XML profile FILE, prints
// the value at ROOT/KEY (KEY may be a slash path) and, given VALUE, writes it there, creating the
// path, and saves the file.
using System;
using App.Data;

namespace Examples
{
    public class Profile : IExample
    {
        public int Run(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: profile FILE ROOT KEY [VALUE]");
                return 2;
            }
            XmlProfile profile = new XmlProfile(args[0], args[1], true);
            if (!profile.LoadDocument())
                return 1;
            Console.WriteLine("{0} = {1}", args[2], profile.GetStringOrDefault(args[2], "(none)"));
            if (args.Length > 3)
            {
                profile.SetString(args[2], args[3]);
                if (!profile.SaveDocument())
                    return 1;
                Console.WriteLine("{0} set to {1}", args[2], args[3]);
            }
            return 0;
        }
    }
}
