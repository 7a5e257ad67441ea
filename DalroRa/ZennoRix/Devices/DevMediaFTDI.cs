using ZennoRix.Communication;
using System;

namespace ZennoRix.Devices
{
    /// <summary>
    /// Исключения устройств FT 2232*
    /// </summary>
    public class EFTDIException : EMediaException
    {
        /// <summary>
        /// Статус библиотеки 
        /// </summary>
        private DevMediaFTDI.FT_STATUS mFTCode;

        /// <summary>
        /// Код ошибки библиотеки 
        /// </summary>
        public DevMediaFTDI.FT_STATUS FTCode { get { return mFTCode; } }

        public EFTDIException(ExCases aCase, DevMediaFTDI.FT_STATUS aCode) : base(aCase, (int)aCode, null)
        {
            mFTCode = aCode;
        }

        /// <summary>
        /// Строковое описание кода завершения библиотеки
        /// </summary>
        public string FTCodeStr
        {
            // Maps each library status to a message key rather than text, so the readable message
            // is resolved elsewhere; any status not listed yields null.
            get
            {
                switch (FTCode)
                {
                    case DevMediaFTDI.FT_STATUS.FT_DEVICE_NOT_FOUND: return "EMFTDI1";
                    case DevMediaFTDI.FT_STATUS.FT_DEVICE_NOT_OPENED: return "EMFTDI2";
                    case DevMediaFTDI.FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_ERASE: return "EMFTDI3";
                    case DevMediaFTDI.FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_WRITE: return "EMFTDI4";
                    case DevMediaFTDI.FT_STATUS.FT_EEPROM_ERASE_FAILED: return "EMFTDI5";
                    case DevMediaFTDI.FT_STATUS.FT_EEPROM_NOT_PRESENT: return "EMFTDI6";
                    case DevMediaFTDI.FT_STATUS.FT_EEPROM_NOT_PROGRAMMED: return "EMFTDI7";
                    case DevMediaFTDI.FT_STATUS.FT_EEPROM_READ_FAILED: return "EMFTDI8";
                    case DevMediaFTDI.FT_STATUS.FT_EEPROM_WRITE_FAILED: return "EMFTDI9";
                    case DevMediaFTDI.FT_STATUS.FT_FAILED_TO_WRITE_DEVICE: return "EMFTDI10";
                    case DevMediaFTDI.FT_STATUS.FT_INSUFFICIENT_RESOURCES: return "EMFTDI11";
                    case DevMediaFTDI.FT_STATUS.FT_INVALID_ARGS: return "EMFTDI12";
                    case DevMediaFTDI.FT_STATUS.FT_INVALID_BAUD_RATE: return "EMFTDI13";
                    case DevMediaFTDI.FT_STATUS.FT_INVALID_HANDLE: return "EMFTDI14";
                    case DevMediaFTDI.FT_STATUS.FT_INVALID_PARAMETER: return "EMFTDI15";
                    case DevMediaFTDI.FT_STATUS.FT_IO_ERROR: return "EMFTDI16";
                    // Even success has a key, so an exception built with FT_OK still reports a
                    // non-null string.
                    case DevMediaFTDI.FT_STATUS.FT_OK: return "EMFTDI17";
                    case DevMediaFTDI.FT_STATUS.FT_OTHER_ERROR: return "EMFTDI18";
                }

                // Reached only for values outside the enum, for example a raw int cast to
                // FT_STATUS.
                return null;
            }
        }
    }

    /// <summary>
    /// Интерфейс для работы с чипами FT2232*
    /// </summary>
    public class DevMediaFTDI : IDevMedia, IDisposable
    {
        /// <summary>
        /// Коды возможных ошибкок при работе с библиотекой
        /// </summary>
        public enum FT_STATUS
        {
            /// <summary>
            /// Успешное завершение
            /// </summary>
            FT_OK = 0,
            /// <summary>
            /// Members after FT_OK take consecutive values, so inserting or reordering entries
            /// shifts every later code and the ints passed to EMediaException.
            /// </summary>
            FT_INVALID_HANDLE,
            /// <summary>
            /// Устройство не найдено
            /// </summary>
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            /// <summary>
            /// Ошибка ввода-вывода устройства
            /// </summary>
            FT_IO_ERROR,
            /// <summary>
            /// Внутренняя ошибка библиотеки
            /// </summary>
            FT_INSUFFICIENT_RESOURCES,
            /// <summary>
            /// Неверный формат параметра
            /// </summary>
            FT_INVALID_PARAMETER,
            /// <summary>
            /// Невалидная скорость обмена с устройством
            /// </summary>
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        };
        /// <summary>
        /// Created once in the constructor and reused across Connect and Disconnect calls.
        /// </summary>
        private CommFTDI mComm;
        private DevDescr mDevice;
        public DevDescr Connected
        {
            get
            {
                // A null device and a disconnected state are the same thing here, so callers test
                // this property for null.
                if (mDevice == null)
                    return null;
                return mDevice;
            }
        }

        public DevMediaFTDI()
        {
            mComm = new CommFTDI();
        }

        public void Dispose()
        {
            this.Disconnect();
        }

        /// <summary>
        /// Получить список портов системы
        /// </summary>
        /// <returns>Список строк с номерами портов </returns>
        public string[] GetPorts()
        {
            // Only CommException is translated; any other exception from the port listing
            // propagates unchanged.
            try
            {
                return mComm.GetPorts();
            }
            catch (CommException)
            {
                throw new EFTDIException(EMediaException.ExCases.Common, FT_STATUS.FT_OTHER_ERROR);
            }
        }

        /// <summary>
        /// Соединиться с устройством по его идентификатору
        /// </summary>
        /// <param name="aDevice">Ссылка на дескриптор устройства </param>
        /// <returns> Класс</returns>
        public DevDescr Connect(DevDescr aDevice)
        {            
            DevDescr connectedDev;

            // Cleared first so that a failed or throwing open leaves the object in the
            // disconnected state.
            mDevice = null;
           
            // A descriptor without a serial string cannot be opened, so this is reported as no
            // device selected instead of an open failure.
            if (aDevice == null || aDevice.SerialStr == null)
            {
                throw new EMediaException(EMediaException.ExCases.NoDevSelected, (int)FT_STATUS.FT_INVALID_HANDLE, "EMFTDI4");
            }

            try
            {
                // A false result from open is not an error: the method returns null and the device
                // stays unset.
                if (mComm.open(aDevice.SerialStr))
                {
                    connectedDev = aDevice;
                    mDevice = aDevice;
                }
                else
                    connectedDev = null;
            }
            catch (CommException)
            {
                // The original CommException is not kept as an inner exception, so its message is
                // lost.
                throw new EFTDIException(EMediaException.ExCases.Open, FT_STATUS.FT_DEVICE_NOT_OPENED);
            }

            return connectedDev;
        }

        /// <summary>
        /// Отсоединиться от текущего устройства
        /// </summary>
        public void Disconnect()
        {
            // Close is called even when nothing is connected, so it must tolerate an unopened
            // port.
            mComm.close();
            mDevice = null;
        }

        /// <summary>
        /// Считать данные с текущего устройства
        /// </summary>
        /// <returns> Массив значений</returns>
        public byte[] ReadData(uint aSize)
        {
            // Guards every I/O call: reading, sending and flushing are refused until Connect has
            // succeeded.
            if (mDevice == null)
            {
                throw new EMediaException(EMediaException.ExCases.NoDevSelected, (int)FT_STATUS.FT_INVALID_HANDLE, "EMFTDI4");
            }

            byte[] toreturn;
            try
            {
                toreturn =  mComm.read(aSize);
            }
            catch (CommException)
            {
                throw new EFTDIException(EMediaException.ExCases.Read, FT_STATUS.FT_OTHER_ERROR);
            }
            catch (Exception)
            {
                // Non-Comm failures are reported as a read failure too; a null buffer from read
                // only means that no whole packet has arrived yet.
                throw new EFTDIException(EMediaException.ExCases.Read, FT_STATUS.FT_OTHER_ERROR);
            }
            return toreturn;
        }

        /// <summary>
        /// Отправить данные на текущее устройсто
        /// </summary>
        public void SendPacket(byte[] aBytes)
        {
            if (mDevice == null)
            {
                throw new EMediaException(EMediaException.ExCases.NoDevSelected, (int)FT_STATUS.FT_INVALID_HANDLE, "EMFTDI4");
            }
            try
            {
                mComm.send(aBytes);
            }
            catch (EFTDIException ex)
            {
                // Rethrowing with throw ex resets the stack trace to this line.
                throw ex;
            }
            catch (CommException)
            {
                // Other exceptions from send are reported below as a write failure too.
                throw new EFTDIException(EMediaException.ExCases.Write, FT_STATUS.FT_FAILED_TO_WRITE_DEVICE);
            }
            catch (Exception)
            {
                throw new EFTDIException(EMediaException.ExCases.Write, FT_STATUS.FT_OTHER_ERROR);
            }
        }

        /// <summary>
        /// Сброс Tx/Rx буфера 
        /// </summary>
        public void Flush()
        {
            if (mDevice == null)
            {
                throw new EMediaException(EMediaException.ExCases.NoDevSelected, (int)FT_STATUS.FT_INVALID_HANDLE, "EMFTDI4");
            }
            // Unlike read and send, failures from flush are not wrapped and reach the caller as
            // raw exceptions.
            mComm.flush();
        }
    }
}
