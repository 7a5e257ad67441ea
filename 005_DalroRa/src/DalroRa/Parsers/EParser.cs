using System;

namespace DalroRa.Parsers
{
    /// <summary>
    /// Declares no members, so it carries only what System.Exception provides.
    /// </summary>
    public class EParser : System.Exception
    {
    }
}
