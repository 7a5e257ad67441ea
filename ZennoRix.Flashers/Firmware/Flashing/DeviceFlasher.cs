/*
 * Runs one firmware upload to a device over a communication channel. Program starts Flash on a
 * thread-pool delegate: it opens the channel, sends a reset request, writes the image in chunks of
 * at most 1024 bytes and then sends a start request. It reports the outcome through the completed
 * event, and the async callback closes the channel afterwards. Each request goes through
 * SendPacket, which writes a packet built by the transport, reads and parses the replies and
 * resends when no success reply comes. WriteFirmware raises progress callbacks with total and
 * remaining byte counts.
 */
using FlashProtocol;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using System;
using System.IO;
using System.Threading;

namespace Firmware.Flashing
{
    partial class DeviceFlasher : IFlasher
    {
        public DeviceFlasher(DevDescr DeviceDescr, CommChannel Com, DeviceTransport Programmer)
        {
            this.DeviceDescr = DeviceDescr;
            this.Com = Com;
            this.Programmer = Programmer;
        }

        private DevDescr DeviceDescr;
        private CommChannel Com;
        private DeviceTransport Programmer;
        private FlasherProgress ProgressHandler;

        public event FlasherProgress OnProgress
        {
            add
            {
                // Lock-free add: read the current delegate, combine it with the new one, and store
                // the result only if the field still holds what was read. If another thread
                // changed it in between, CompareExchange returns the newer value and the loop
                // tries again, so a concurrent subscription is not lost.
                FlasherProgress CompareExchanged, Comperand, Delegate;

                CompareExchanged = ProgressHandler;
                do
                {
                    Comperand = CompareExchanged;
                    Delegate = (FlasherProgress)System.Delegate.Combine(Comperand, value);
                    CompareExchanged = Interlocked.CompareExchange(ref ProgressHandler, Delegate, Comperand);
                } while (CompareExchanged != Comperand);
            }

            remove
            {
                // Same compare-exchange loop as add, but it removes the handler, so a concurrent
                // add or remove is not overwritten.
                FlasherProgress CompareExchanged, Comperand, Delegate;

                CompareExchanged = ProgressHandler;
                do
                {
                    Comperand = CompareExchanged;
                    Delegate = (FlasherProgress)System.Delegate.Remove(Comperand, value);
                    CompareExchanged = Interlocked.CompareExchange(ref ProgressHandler, Delegate, Comperand);
                } while (CompareExchanged != Comperand);
            }
        }

        private FlasherCompleted CompletedHandler;

        public event FlasherCompleted OnCompeleted
        {
            add
            {
                // Same compare-exchange pattern as the progress event, applied to the completed
                // handler field.
                FlasherCompleted CompareExchanged, Comperand, Delegate;

                CompareExchanged = CompletedHandler;
                do
                {
                    Comperand = CompareExchanged;
                    Delegate = (FlasherCompleted)System.Delegate.Combine(Comperand, value);
                    CompareExchanged = Interlocked.CompareExchange(ref CompletedHandler, Delegate, Comperand);
                } while (CompareExchanged != Comperand);
            }

            remove
            {
                FlasherCompleted CompareExchanged, Comperand, Delegate;

                CompareExchanged = CompletedHandler;
                do
                {
                    Comperand = CompareExchanged;
                    Delegate = (FlasherCompleted)System.Delegate.Remove(Comperand, value);
                    CompareExchanged = Interlocked.CompareExchange(ref CompletedHandler, Delegate, Comperand);
                } while (CompareExchanged != Comperand);
            }
        }

        /// <summary>
        /// Returns at once. The work runs on a thread-pool delegate, and FlashCompleted closes the
        /// channel once it ends.
        /// </summary>
        public void Program(byte[] FwBody)
        {
            WriteCallback Async = Flash;
            AsyncCallback Completed = FlashCompleted;

            // FlashCompleted is the AsyncCallback, so it runs after Flash returns. The state
            // argument is null because FlashCompleted does not read it.
            Async.BeginInvoke(FwBody, Completed, null);
        }

        private bool Flash(byte[] FwBody)
        {
            // NULL means success throughout. The catch blocks report Result if a step had already
            // set a failure code, and UNKNOWN_ERROR otherwise.
            FlashResult Result = FlashResult.NULL;
            try
            {
                Com.Open();

                Result = Reset();

                if (Result != FlashResult.NULL)
                {
                    ReportCompleted(Result, "Could not open port");
                    return false;
                }

                Result = WriteFirmware(FwBody);

                if (Result != FlashResult.NULL)
                {
                    ReportCompleted(Result, "Could not load firmware");
                    return false;
                }

                Result = Start();

                // Start turns a ChannelException on the start request into REBOOT. That result is
                // counted as success here, so a channel that drops after the start request does
                // not fail the upload.
                if (Result == FlashResult.REBOOT)
                    Result = FlashResult.NULL;

                if (Result != FlashResult.NULL)
                {
                    ReportCompleted(Result, "Could not start firmware");
                    return false;
                }

                ReportCompleted();
                return true;
            }
            catch (FlasherException FlasherEx)
            {
                // Reached when FlasherException comes from the channel or a step. Like the
                // IOException case below, it ends the upload with a failure report carrying the
                // exception message.
                FlashResult ResultCode = (Result != FlashResult.NULL) ? Result : FlashResult.UNKNOWN_ERROR;
                ReportCompleted(ResultCode, FlasherEx.Message);

                return false;
            }
            catch (IOException IOEx)
            {
                FlashResult ResultCode = (Result != FlashResult.NULL) ? Result : FlashResult.UNKNOWN_ERROR;
                ReportCompleted(ResultCode, IOEx.Message);

                return false;
            }
        }

        private void FlashCompleted(IAsyncResult Result)
        {
            // Runs on the thread pool once Flash has ended, whether it succeeded or failed.
            Com.Close();
        }

        private FlashResult Reset()
        {
            // A null offset tells SendPacket not to track a write position from the replies.
            UInt32? Offset = null;

            FlashResult Result = FlashResult.NULL;
            bool Retry = false;

            // If the first attempt throws ChannelException, wait 500 ms and try once more. Any
            // exception on the second attempt becomes TIMEOUT. Other exception types on the first
            // attempt reach Flash's catch blocks.
            try
            {
                Result = SendPacket(Programmer.BuildResetRequest(DeviceDescr), ref Offset);
            }
            catch (ChannelException)
            {
                Thread.Sleep(500);
                Retry = true;
            }

            if (Retry)
            {
                try
                {
                    Result = SendPacket(Programmer.BuildResetRequest(DeviceDescr), ref Offset);
                }
                catch (Exception)
                {
                    Result = FlashResult.TIMEOUT;
                    return Result;
                }
            }

            return Result;
        }

        private FlashResult Start()
        {
            // Null, as in Reset, because the start request has no write position to update.
            UInt32? Offset = default(UInt32?);

            try
            {
                return SendPacket(Programmer.BuildStartRequest(DeviceDescr), ref Offset);
            }
            catch (ChannelException)
            {
                return FlashResult.REBOOT;
            }
        }

        private FlashResult WriteFirmware(byte[] FwBody)
        {
            int TotalBytes = FwBody.Length;
            // Starts at 0 rather than null so that SendPacket updates it from each reply.
            UInt32? Offset = 0;

            while (TotalBytes > 0)
            {
                // Before each chunk, report the total size and the bytes still to send. The final
                // call after the loop passes 0 remaining.
                if (ProgressHandler != null)
                {
                    ProgressHandler(FwBody.Length, TotalBytes);
                }

                int Amount = (TotalBytes > 1024) ? 1024 : TotalBytes;

                // The last argument marks the final chunk, which is the one that takes all
                // remaining bytes.
                byte[] Buffer = Programmer.BuildWritePacket(DeviceDescr, FwBody, Offset.Value, Amount, Amount == TotalBytes);

                FlashResult Step = SendPacket(Buffer, ref Offset);

                if (Step != FlashResult.NULL)
                {
                    return Step;
                }

                // Remaining bytes come from the offset the device returned, not from adding
                // Amount. For example, with 2500 bytes, replies giving offsets 1024 and 2048 leave
                // 1476 and then 452, and the 452-byte chunk is flagged as the last.
                TotalBytes = (int)(FwBody.Length - Offset.Value);
            }

            if (ProgressHandler != null)
            {
                ProgressHandler(FwBody.Length, 0);
            }

            return FlashResult.NULL;
        }

        private FlashResult SendPacket(byte[] Buffer, ref UInt32? Offset)
        {
            BlockMode PacketCode;

            object Reply = null;
            FlashResult ResultCode = FlashResult.NULL;

            ResultWrite WriteReply = null;

            // With post-decrement, Retries = 3 allows up to 4 writes, and Attempts = 5 allows up
            // to 6 reads per write.
            int Retries = 3;

            // The packet's block mode sits at byte 6 for FlashPacketBuilder and at byte 0 for
            // other transports. It selects the reply parser and the read timeout.
            if (Programmer is FlashPacketBuilder)
            {
                PacketCode = (BlockMode)Buffer[6];
            }
            else
            {
                PacketCode = (BlockMode)Buffer[0];
            }

            do
            {
                Com.Write(Buffer);

                int Attempts = 5;

                do
                {
                    // A SPLIT packet over USB waits up to 10000 ms for a reply; every other case
                    // waits 2000 ms.
                    int ReadTimeout = (DeviceDescr.MediaType == DevMediaType.USB && PacketCode == BlockMode.SPLIT) ? 10000 : 2000;

                    byte[] Response = Com.Read(ReadTimeout);

                    int Length = (Response != null) ? Response.Length : 0;

                    // An empty or null read ends this write's read loop, and the write is sent
                    // again unless the retries are used up (then it gives TIMEOUT).
                    if (Length <= 0)
                    {
                        ResultCode = FlashResult.TIMEOUT;
                        break;
                    }

                    Reply = Programmer.ParseResponse(DeviceDescr, PacketCode, Response);

                    // A FlashResult reply other than UART_TIMEOUT keeps this write's read loop
                    // going until attempts run out. UART_TIMEOUT stops reading, so the packet is
                    // written again while retries remain.
                    if (Reply is FlashResult)
                    {
                        ResultCode = (FlashResult)Reply;

                        if (ResultCode == FlashResult.UART_TIMEOUT)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Any reply that is not a FlashResult counts as success and ends both
                        // loops.
                        ResultCode = FlashResult.NULL;

                        if (Offset.HasValue)
                        {
                            WriteReply = Reply as ResultWrite;

                            if (WriteReply != null)
                            {
                                // The offset is updated only when the caller passed a non-null
                                // offset and the reply is a ResultWrite.
                                Offset = WriteReply.next_offset;
                            }
                        }

                        break;
                    }
                } while (Attempts-- > 0);
            } while (Retries-- > 0 && ResultCode != FlashResult.NULL);

            // This is the code from the last read. NULL means success; anything else is the error
            // left after retries ran out.
            return ResultCode;
        }

        private void ThrowException(string msg)
        {
            throw new FlasherException(msg);
        }

        private void ReportCompleted(FlashResult ResultCode = FlashResult.NULL, string Message = null)
        {
            if (CompletedHandler != null)
            {
                // The success flag is true only for NULL. A call with no arguments therefore
                // reports success with a null message.
                CompletedHandler(DeviceDescr, ResultCode == FlashResult.NULL, Message);
            }
        }
    }
}
