using System;
using System.Diagnostics;

namespace ZennoRix.Devices
{
    public partial class EMediaException
    {
        public EMediaException(ExCases aCase) : this(aCase, 0, null) { }

        /// <summary> aCode is kept as HResult, aMessage (a message key) as Message </summary>
        public EMediaException(ExCases aCase, int aCode, string aMessage) : base(aMessage)
        {
            mCase = aCase;
            HResult = aCode;
            // The first frame outside the exception classes is where it was thrown; -1 when the
            // build carries no line information.
            mLine = -1;
            foreach (StackFrame frame in new StackTrace(true).GetFrames())
            {
                if (!typeof(EMediaException).IsAssignableFrom(frame.GetMethod().DeclaringType))
                {
                    if (frame.GetFileName() != null)
                    {
                        mFile = frame.GetFileName();
                        mLine = frame.GetFileLineNumber();
                    }
                    break;
                }
            }
        }

        public EMediaException(string aMessage, ExCases aCase) : this(aCase, 0, aMessage) { }
    }
}
