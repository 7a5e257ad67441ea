// Stand-in for the installer that an update archive holds: installs nothing, it only leaves a
// mark: the file update-installed.txt beside itself, with the time and its own path.
using System;
using System.IO;

namespace UpdateInstaller
{
    public static class Program
    {
        public static int Main()
        {
            string self = typeof(Program).Assembly.Location;
            string mark = Path.Combine(Path.GetDirectoryName(self), "update-installed.txt");
            File.WriteAllText(mark, DateTime.Now.ToString("s") + " " + self + Environment.NewLine);
            Console.WriteLine("installer ran, mark: " + mark);
            return 0;
        }
    }
}
