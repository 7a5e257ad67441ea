using System;

namespace DalroRa.Parsers
{
    /// <summary>
    /// Thrown by the parsers for a packet they cannot read.
    /// </summary>
    public class EParser : System.Exception
    {
        public EParser(string aMessage) : base(aMessage) { }
    }
}
