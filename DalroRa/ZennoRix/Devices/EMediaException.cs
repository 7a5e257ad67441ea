using System;
using ZennoRix.Devices;


namespace ZennoRix.Devices
{
    public partial class EMediaException : Exception
    {
        /// <summary>
        /// Reason codes carried by the exception; new values go at the end so existing numeric
        /// codes keep their meaning.
        /// </summary>
        public enum ExCases
        {
            Unknown,                    // детали неизвестны
            NoData,                     // ответ от устройства не получен (нет связи)
            Enumerate,                  // ошибка энумерации
            NoDevSelected,              // не выбрано устройство
            Configure,                  // ошибка конфигурации (открытие)
            Closing,                    // ошибка закрытия связи
            Read,                       // ошибка чтения данных
            Write,                      // ошибка записи данных
            Common,                     // не типизированная ошибка
            Closed,                     // устройство не открыто
            Open                        // не удалось открыть устройство
        }


        /// <summary>
        /// Set elsewhere in the partial class; these properties only expose them.
        /// </summary>
        private ExCases mCase;
        private int mLine;
        private string mFile;

        /// <summary>
        /// Source line and file recorded with the error, for diagnostics.
        /// </summary>
        public int Line
        {
            get { return mLine; }
        }

        public string File
        {
            get { return mFile; }
        }

        // извлечь причину
        public ExCases Case
        {
            get { return mCase; }
        }
    }

}
