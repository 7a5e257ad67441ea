using System;

namespace ZennoRix.Communication
{
    /// <summary>
    /// The members that every communication link (UDP, USB, FTDI) offers.
    /// </summary>
    public interface ICommunicator
    {
        void close();
        void set_read_timeout(int a_to_ms);
        void set_write_timeout(int a_to_ms);
        void set_pack_checker(IPacketChecker a_checker);
        void send(byte[] a_packet);
        byte[] read();
        void flush();
        byte[] send_and_read(byte[] a_packet);
    }

    /// <summary>
    /// Wraps outgoing packets and checks incoming ones; parse returns null for a rejected packet.
    /// </summary>
    public interface IPacketChecker
    {
        byte[] prepare(byte[] a_packet);
        byte[] parse(byte[] a_packet);
    }

    public class CommException : Exception
    {
        public CommException() { }
        public CommException(string a_message) : base(a_message) { }
    }

    public class CommClosedException : CommException { }

    public class CommTimeoutException : CommException { }

    public class CommInvalidAnswerException : CommException { }

    public class CommRutimeErrException : CommException { }

    public class CommDiscoverException : CommException { }
}
