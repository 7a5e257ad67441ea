// One short example per library, each a verb: mono Examples.exe VERB [ARGS...]. A verb is a class
// implementing IExample whose name, lower-cased, is the verb.
using System;
using System.Linq;

namespace Examples
{
    public interface IExample
    {
        int Run(string[] args);
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var verbs = typeof(Program).Assembly.GetTypes().Where(t => typeof(IExample).IsAssignableFrom(t) && !t.IsInterface).ToList();
            Type verb = verbs.FirstOrDefault(t => args.Length > 0 && t.Name.ToLowerInvariant() == args[0].ToLowerInvariant());
            if (verb == null)
            {
                Console.Error.WriteLine("usage: Examples VERB [ARGS...]; verbs: " + string.Join(", ", verbs.Select(t => t.Name.ToLowerInvariant())));
                return 2;
            }
            return ((IExample)Activator.CreateInstance(verb)).Run(args.Skip(1).ToArray());
        }
    }
}
