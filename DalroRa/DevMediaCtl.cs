using System;
using System.Threading;
using ZennoRix.Devices;

namespace DalroRa
{
   public class DevMediaCtl : IDisposable
   {
      /// <summary>
      /// The lock is static, so every instance shares it, although each guards only its own
      /// mPacket.
      /// </summary>
      private static object      mLock = new Object();
      private byte[]             mPacket;                // принятый пакет
      private Thread             mThread;                //监视线程
      private IDevMedia          mMedia;                 // устройство связи
      private Logger             mLogger;                // журнал обмена

      //Конструктор
      public DevMediaCtl(IDevMedia aMedia)
      {
         mMedia = aMedia;
      }//Constructor
   /////////////////////////////////////////////////////////////////////

      //Управление устройством связи
      public DevDescr Connected
      {
         get{return mMedia==null ? null :mMedia.Connected;}
      }
   /////////////////////////////////////////////////////////////////////

      //Связь с устройством
      public bool Connect(DevDescr aDevice, Logger aLogger)
      {
         mLogger = aLogger;
                                       //自动启动
         if(mMedia!=null && mMedia.Connect(aDevice)!=null)
         {
            // A new reader thread is started on every successful Connect; the reader of an
            // earlier Connect is stopped first.
            if(mThread!=null && mThread.IsAlive)
               mThread.Abort();
            mThread = new Thread(Run);
            mThread.Start();
            return true;
         }
         return false;
      }//Connect

      //Освободить устройство
      public void Disconnect()
      {
         if(mMedia!=null) mMedia.Disconnect();

         if(mThread!=null && mThread.IsAlive)
            mThread.Abort();
      }//Disconnect
   /////////////////////////////////////////////////////////////////////

      //отправка запроса
      public void SendPacket(byte[] aBytes)
      {
         if (mMedia != null) mMedia.SendPacket(aBytes);
      }//SendPacket

      //сброс соединения
      public void Flush()
      {
                                       //сброс предыдущего прерванного ответа
         lock(mLock) mPacket = null;

         if (mMedia != null)
            mMedia.Flush();
      }//Flush

      //Взять ответ
      public byte[] PeekPacket()
      {
         byte[] lPacket;
         lock(mLock)
         {
            // Take-and-clear: each packet is handed out once, and a later call returns null until
            // the reader thread stores a new one.
            lPacket = mPacket;
            mPacket = null;
         }
         return lPacket;
      }//PeekPacket
   /////////////////////////////////////////////////////////////////////

      private void Run()
      {
         // The loop runs only while the media reports a connected device, so after Disconnect it
         // ends at the next check.
         while(Connected!=null)
         {
            try
            {
                                       //ждем получения пакета
               if (mMedia != null)
               {
                                       //пытаемся принять первые два байта пакета
                  byte[] lData = mMedia.ReadData(2);
                                       // вдруг не успели принять пакет?
                  while (lData == null) {
                     // Polls every 10 ms with no limit until the media returns the prefix; this is
                     // the point where the thread waits for traffic.
                     Thread.Sleep (10);
                     lData = mMedia.ReadData(2);
                  }

                  if (lData.Length < 2)// не прочитано 2 байта
                     throw new EMediaException(EMediaException.ExCases.Read);

                  // Length is a 16-bit little-endian prefix that counts the two prefix bytes
                  // themselves; bytes 0x0A,0x00 give PLen 10, so 8 more bytes are read.
                  UInt32 PLen = lData[0] + (((UInt32)lData[1]) << 8);
                                       // прочитаем оставшуюся часть PLen - 2 байта
                  if (lData.Length < PLen) {
                     int l_pos = lData.Length;
                     byte[] l_add_data =
                        mMedia.ReadData((UInt32)(PLen - lData.Length));
                     // Three extra tries 10 ms apart after the first read; if all return null the
                     // link is flushed and the short packet falls through to the length check
                     // below.
                     for (int lCount = 3;
                              l_add_data == null && lCount > 0;
                              lCount--)
                     {
                        System.Threading.Thread.Sleep(10);
                        l_add_data =
                           mMedia.ReadData((UInt32)(PLen - lData.Length));
                     }
                     if (l_add_data == null)
                     {
                        mMedia.Flush();
                     }
                     else
                     {
                        System.Array.Resize<Byte>(ref lData, lData.Length + l_add_data.Length);
                        System.Array.Copy(l_add_data, 0, lData, l_pos, l_add_data.Length);
                     }
                  }
                                       // пакет принят
                  if (PLen == lData.Length)
                     lock(mLock) mPacket = lData;//передаем в буфер
                  else
                  {
                     if (mLogger != null)// вдруг пакет некорректый?!
                     {
                        // Logged only when a logger was given; the mismatched packet is dropped
                        // and the link flushed either way.
                        mLogger.AddReadFail(
                           string.Format(LocDB.Message(1290),
                             lData.Length, PLen));
                     }//if
                     mMedia.Flush();    //чистка буфера
                  }
               }
               else System.Threading.Thread.Sleep(10);   //пауза, если ничего не делаем

            }
            catch(EMediaException) //пока не прочитали - бросаем
            {
               // A read exception (including a prefix shorter than two bytes) restarts the loop
               // after a short pause, discarding any partial data.
               System.Threading.Thread.Sleep(10);        //пауза
            }
            catch(Exception lEx)      //все остальные исключения
            {
               // Any other exception is logged with its stack trace and the loop continues.
               if(mLogger!=null) mLogger.AddString(LocDB.Message(1370)+
                                                   lEx.Message+LocDB.Message(1030)+
                                                   lEx.StackTrace);
            }//try
          }//while
      }//Run
   /////////////////////////////////////////////////////////////////////


      //освобождение ресурсов DevMediaControl
      public void Dispose() {Disconnect();}
   }//DevMediaCtl
}//namespace
