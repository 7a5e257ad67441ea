using System;

namespace ZennoRix.Flashers
{
    /// <summary>
    /// Declares no constructors, so only the parameterless one exists and Message stays default.
    /// </summary>
    public class FlasherException : Exception
    {
    }
}
