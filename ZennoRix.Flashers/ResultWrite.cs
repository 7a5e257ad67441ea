/*
 * ParseResponse's result for a write reply, carrying the next offset.
 */
using System;

namespace ZennoRix.Flashers
{
    public class ResultWrite
    {
        public UInt32 next_offset; 
    }
}
