/*
 * Appends each Telldus device, device-change, raw and sensor event to a per-day text file as one
 * timestamped line. The constructor reads a file name format from configuration once. Each handler
 * formats its line and passes it to WriteToFile, which fills that format with today's date. A
 * failed append is retried once and then dropped.
 */
using System;
using System.IO;
using System.Configuration;
using System.Reflection;
using WelreRel.Server.Plugins.Interfaces;
using WelreRel.Server.Plugins.TelldusEventDataWriter.Diagnostics;

namespace WelreRel.Server.Plugins.TelldusEventDataWriter
{
    [ServerPlugIn("Intercepts Telldus events and writes data to file on local disk.")]
    public class Plugin : ITelldusEventListener
    {
        private string _fileNameFormat;

        public Plugin()
        {
            // Opens the configuration of this plugin's own assembly (the DLL path plus .config),
            // not the host's.
            Configuration config = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
            _fileNameFormat = config.AppSettings.Settings["FileName"].Value;

            string msg = string.Format("Starting plugin TelldusEventDataWriter. Server is configured to write events to {0}.", _fileNameFormat);
            try { EventLogWriter.WriteToLog(System.Diagnostics.EventLogEntryType.Information, msg); }
            catch { }
        }

        #region Telldus Event Listener implementation

        public void OnDeviceEventReceived(int deviceId, string method, string data)
        {
            string toWrite = string.Format("{0} - DeviceEvent: {1}, {2}, {3}", DateTime.Now, deviceId, method, data);
            WriteToFile(toWrite);
        }

        public void OnDeviceChangeEventReceived(int deviceId, int changeEvent, int changeType)
        {
            string toWrite = string.Format("{0} - DeviceChangeEvent: {1}, {2}, {3}", DateTime.Now, deviceId, changeEvent, changeType);
            WriteToFile(toWrite);
        }

        public void OnRawEventReceived(string data)
        {
            string toWrite = string.Format("{0} - RawEvent: {1}", DateTime.Now, data);
            WriteToFile(toWrite);
        }

        public void OnSensorEventReceived(string protocol, string model, int id, string dataType, string val, DateTime timestamp)
        {
            // DateTime.Now is when the line was received; timestamp is the sensor's own reading
            // time.
            string toWrite = string.Format("{0} - SensorEvent: {1}, {2}, {3}, {4}, {5}, {6}", DateTime.Now, protocol, model, id, dataType, val, timestamp);
            WriteToFile(toWrite);
        }

        #endregion

        private void WriteToFile(string data)
        {
            // A format such as events{0}.log yields events, then the eight-digit year-month-day,
            // then .log, so lines written after midnight go to a new file.
            string filename = string.Format(_fileNameFormat, DateTime.Now.ToString("yyyyMMdd"));
            string toWrite = data + Environment.NewLine;

            try { File.AppendAllText(filename, toWrite); }
            catch 
            {
                // This second attempt runs only once; if it also fails, the line is lost without
                // any log entry.
                try 
                {
                    File.AppendAllText(filename, toWrite); 
                }
                catch { }
            }
        }
    }
}
