/*
 * Writes a timestamped text log of THC events to a LOG folder under the current directory. The
 * constructor first deletes old .log files from the current directory. It then rotates up to four
 * numbered backups in LOG and opens a fresh writer; any failure there is swallowed and leaves the
 * writer null. Each Add method writes a timestamp prefix through Reporting and then one kind of
 * record: free text, a decoded THCData packet, torch settings, a voltage setpoint or a calibration
 * table.
 */
using System;

using System.IO;

namespace ZennoRix.THC
{
    public class THCLogger
    {
        /// <summary>
        /// The constructor replaces this initial value with the current directory.
        /// </summary>
        string LogDirectory = "c:\\Logs", LogFolder;
        StreamWriter sw;
        FileStream fs;
        static DateTime time;
        public THCLogger(string FileName, string aFileHeader)
        {
            try
            {
                LogDirectory = Environment.CurrentDirectory;
                LogFolder = Path.Combine(LogDirectory, "LOG");
                string logFile = Path.Combine(LogFolder, FileName) + ".log";
                string backup1 = Path.Combine(LogFolder, FileName) + ".1.log";
                string backup2 = Path.Combine(LogFolder, FileName) + ".2.log";
                string backup3 = Path.Combine(LogFolder, FileName) + ".3.log";
                string backup4 = Path.Combine(LogFolder, FileName) + ".4.log";
                // This cleanup runs in the current directory, not in LOG, and it runs before the
                // rotation below.
                DeleteOldFiles(Path.Combine(LogDirectory, FileName));

                Directory.CreateDirectory(Path.GetDirectoryName(logFile));

                // Rotation runs oldest first so that each File.Move target is already gone, since
                // File.Move throws when the destination exists; for example, app.log becomes
                // app.1.log and the old app.4.log is dropped.
                if (File.Exists(backup4))
                    File.Delete(backup4);
                if (File.Exists(backup3))
                    File.Move(backup3, backup4);
                if (File.Exists(backup2))
                    File.Move(backup2, backup3);
                if (File.Exists(backup1))
                    File.Move(backup1, backup2);
                if (File.Exists(logFile))
                    File.Move(logFile, backup1);

                sw = new StreamWriter(logFile);
                // Each line reaches the file at once, so nothing is left buffered if Close is
                // never called.
                sw.AutoFlush = true;
            }
            catch { }

            time = DateTime.Now;
            // The header is written even when opening failed; AddString then swallows the
            // exception from the null writer.
            AddString(aFileHeader);
        }
        private void DeleteOldFiles(string BaseName)
        {
            try
            {
                string logFile = BaseName + ".log";
                string backup1 = BaseName + ".1.log";
                string backup2 = BaseName + ".2.log";
                // Both lists are taken before anything is deleted, and every .log file in the
                // current directory is removed; the first exception silently ends the rest of the
                // cleanup.
                string[] fileEntries = Directory.GetFiles(Environment.CurrentDirectory, "*.log");
                string[] renamedEntries = Directory.GetFiles(Environment.CurrentDirectory, "_*.log");
                if (File.Exists(logFile))
                    File.Delete(logFile);
                if (File.Exists(backup1))
                    File.Delete(backup1);
                if (File.Exists(backup2))
                    File.Delete(backup2);
                foreach (string file in fileEntries)
                {
                    File.Delete(file);
                }
                foreach (string file in renamedEntries)
                {
                    File.Delete(file);
                }
            }
            catch { }
        }
        /// <summary>
        /// fs is never assigned, so only sw is closed here.
        /// </summary>
        public void Close()
        {
            if (sw != null)
                sw.Close();
            if (fs != null)
                fs.Close();
        }
        private void Reporting()
        {
            if (sw != null)
            {
                // Writes the timestamp and a tab without a newline, so the caller's WriteLine
                // finishes the same line.
                sw.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t");
            }
        }
        public void AddString(string a_string)
        {
            Reporting();
            try
            {
                sw.WriteLine(a_string);
            }
            catch
            {
            }
        }
        public void AddTHCData(THCData a_data)
        {
            Reporting();
            if (sw == null)
                return;
            // RAW is the low 12 bits of the packet's flag word.
            sw.WriteLine(string.Format("V={0} ARC={1} ToF={2} movE={3} regE={4}\tRAW={5}\tup={6} dw={7}\tpiO={8}", a_data.Voltage, a_data.ArcOK, a_data.TorchOn, a_data.MovementEnabled, a_data.RegulationEnabled, a_data.raw, a_data.MoveUP, a_data.MoveDOWN, a_data.PierceOver));
        }
        public void AddTHCTorch(bool TorchOn, bool UseArcOk, int reg_delay, int arc_ok_fail_delay, int pierce_delay)
        {
            Reporting();
            if (sw == null) return;
            // OVR is printed when arc-OK checking is not used.
            sw.WriteLine(string.Format("TORCH {0} {1}\treg_delay={2} arc_ok_fail_delay={3} pierce_delay={4}", TorchOn ? "ON" : "OFF", UseArcOk?"":"OVR", reg_delay, arc_ok_fail_delay, pierce_delay));
        }
        public void AddTHCVoltage(double Voltage, double VoltageMax, double VoltageHyst)
        {
            Reporting();
            if (sw == null) return;
            sw.WriteLine(string.Format("UT={0} (set {1}, hyst {2})", Voltage, VoltageMax, VoltageHyst));
        }
        /// <summary>
        /// Each row pairs a raw point with its voltage to six decimals; rawpoints and results must
        /// hold at least count entries.
        /// </summary>
        public void AddTHCCalibration(THCCalibrationData aData)
        {
            Reporting();
            if (sw == null)
            {
                return;
            }
            sw.WriteLine("-");
            sw.WriteLine("KALIBRIERUNG #" + aData.count.ToString() + "\t(raw : volt)");
            for (int i = 0; i < aData.count; i++)
                sw.WriteLine( i.ToString() + "\t" + aData.rawpoints[i].ToString("f6") + " : " + aData.results[i].ToString("f6"));
            sw.WriteLine("-");
        }
    }
}
