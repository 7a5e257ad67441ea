// The code under test writes its logs to the current directory and deletes *.log there, so the
// tests run in a new directory under the temp folder, not in the build output.
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    /// <summary>net48 lacks the attribute; the compiler only needs its name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Tests.Support
{
    internal static class WorkDirectory
    {
        [ModuleInitializer]
        internal static void Enter()
        {
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
        }
    }
}
