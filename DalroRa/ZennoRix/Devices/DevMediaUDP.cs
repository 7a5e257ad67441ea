using ZennoRix.Communication;
using System;

namespace ZennoRix.Devices
{
    /// <summary>
    /// Интерфейс для обмена данными по UDP
    /// </summary>
    public class DevMediaUDP : IDevMedia, IDisposable
    {
        /// <summary>
        /// Порт для приема по умолчанию
        /// </summary>
        public const int cPort = 5000;

        /// <summary>
        /// Указатель на IP порт соединения после подключения
        /// </summary>
        private CommUDP mComm;
        /// <summary>
        /// Соединенное устройство. Если соединение не установлено, то NULL
        /// </summary>
        private IPDevDescr mDevice;
        /// <summary>
        /// Свойство только для чтения соединенного устройства. Если соединение не установлено, то NULL
        /// </summary>
        public DevDescr Connected
        {
            get
            {
                // Uses the port state, not mDevice, so a closed socket reports null even if a
                // device was recorded.
                if (!mComm.connected)
                    return null;
                return mDevice;
            }
        }

        public DevMediaUDP()
        {
            mComm = new CommUDP();
        }

        public void Dispose()
        {
            this.Disconnect();
        }

        /// <summary>
        /// Поиск соотв. IPDevDescr descriptor
        /// </summary>
        private IPDevDescr FindIPDevice(DevDescr aDevice)
        {
            // Performs a fresh network discovery on every lookup, so Connect costs a full search
            // of the device's family.
            foreach (DevDescr found in DiscoveryUDP.Search(aDevice.Family))
            {
               // Matching relies on DevDescr.Equals, letting a plain descriptor find its
               // IP-capable counterpart from the search.
               if (found.Equals(aDevice))
                  return (found as IPDevDescr);
            }
            return null;
        }

        /// <summary>
        /// Установить соединение с указанным устройством
        /// </summary>
        /// <param name="aDevice">Параметры подключения к устройству. Только класс IPDevDescr</param>
        /// <returns>IPDevDescr - установленное устройство или NULL</returns>
        public DevDescr Connect(DevDescr aDevice)
        {
            IPDevDescr ipDev;
            // Cleared before the search so that a throw below leaves no stale device.
            mDevice = null;
            ipDev = FindIPDevice(aDevice);
            // aDevice must be non-null; a null argument fails on aDevice.Family before this check.
            if (ipDev == null)
                throw new EMediaException(EMediaException.ExCases.NoDevSelected, 2, "EMUDP5");
            if (ipDev.Address == null)
                throw new EMediaException(EMediaException.ExCases.NoDevSelected, 2, "EMUDP5");
            // Closes any previous link before reopening, so a second Connect replaces the first
            // one.
            Disconnect();
            try
            {
                mComm.open(ipDev.Address.ToString(), cPort);
                // Set after open, so every read on this link waits up to 300 for a reply before
                // CommTimeoutException.
                mComm.set_read_timeout(300);
                mDevice = ipDev;
                return Connected;
            }
            catch
            {
                // Any failure while opening returns null instead of throwing, unlike the lookup
                // failures above.
                return null;
            }
        }

        /// <summary>
        /// Текущий ip порт закрывается, используемые ресурсы освобождаются.
        /// Установленные значения не сбрасываются.
        /// </summary>
        public void Disconnect()
        {
            mComm.close();
            mDevice = null;
        }

        /// <summary>
        /// Отправить данные на соединенное устройство
        /// </summary>
        /// <param name="aBytes">Массив для отсылки</param>
        public void SendPacket(byte[] aBytes)
        {
            // mComm is assigned in the constructor, so this only fires if it is cleared; a closed
            // port is not detected here.
            if (mComm == null)
                throw new EMediaException(EMediaException.ExCases.NoDevSelected, 1, "EMUDP4");
            try
            {
                mComm.send(aBytes);
            }
            catch (CommException ex)
            {
                throw new EMediaException(ex.Message, EMediaException.ExCases.Write);
            }
        }

        /// <summary>
        /// Глобальная функция отсылки UDP широковещательного сообщения
        /// по всем возможным адресам
        /// </summary>
        /// <param name="aData">Заканчивающийся '\0' массив для отсылки</param>
        public static void SendBroadcast(byte[] aData)
        {
            // Uses a separate throwaway CommUDP, so broadcasting works without a connection and
            // does not touch mComm.
            new CommUDP().send_bcast(aData, cPort);
        }

        /// <summary>
        /// Глобальная функция отсылки UDP широковещательного сообщения
        /// по всем возможным адресам с указанием порта отсылки
        /// </summary>
        /// <param name="aData">Заканчивающийся '\0' массив для отсылки</param>
        /// <param name="aPort">Порт для отсылки ( 0 (zero) for auto assign)</param>
        public static void SendBroadcast(byte[] aData, ushort aPort)
        {
            new CommUDP().send_bcast(aData, aPort);
        }

        /// <summary>
        /// Прослушать широковещательные UDP сообщения
        /// </summary>
        /// <returns> raw-буфер с принятыми данными</returns>
        public byte[] ReadData(uint aSize)
        {
           // aSize is ignored; the whole received datagram is returned.
           try 
           {
              return mComm.read();
           }
           catch(CommTimeoutException)
           {
              // A timeout means no data yet and yields null instead of an error.
              return null;
           }
           catch (CommException ex) {
                throw new EMediaException(ex.Message, EMediaException.ExCases.Read);
            }
            catch (Exception ex)
            {
                throw new EMediaException(ex.Message, EMediaException.ExCases.Read);
            }
        }

        /// <summary>
        /// Функция очистки приемного буфера
        /// </summary>
        public void Flush()
        {
            mComm.flush();
        }

    }
}
