/*
 * Shared helpers: logging that is also echoed to the console, a conversion from power to current,
 * killing processes, reading the station services from the settings, and suspending the device.
 */
using System;
using System.Diagnostics;
using System.IO;
using Zenvibex.MobEl.ChargingStation.Common.Dal;

namespace Zenvibex.MobEl.ChargingStation.Common
{
    public static class Utils
    {
        /// <summary>Logs the message and prints it on the console for the person at the station.</summary>
        public static void Info(ZenvibexLogger log, string message, params object[] args)
        {
            log.Info(message, args);
            // The console copy uses the logger's own formatting. It is printed even when the level
            // filters the line out or no log file is open.
            Console.WriteLine(ZenvibexLogger.Format(message, args));
        }

        public static void Debug(ZenvibexLogger log, string message, params object[] args)
        {
            log.Debug(message, args);
            Console.WriteLine(ZenvibexLogger.Format(message, args));
        }

        public static void Error(ZenvibexLogger log, string message, params object[] args)
        {
            log.Error(message, args);
            Console.WriteLine(ZenvibexLogger.Format(message, args));
        }

        /// <summary>
        /// Power is taken as kilowatts: 11 kW at 230 V gives about 47.8 A, or about 15.9 A a phase
        /// when three-phase. The division is float, so a voltage of 0 gives infinity rather than an
        /// exception.
        /// </summary>
        public static float KWhToAmpers(float power, float voltage, bool threePhase)
        {
            float ampers = power * 1000f / voltage;
            return threePhase ? ampers / 3f : ampers;
        }

        /// <summary>Kills every process named like the executable without its extension.</summary>
        public static void KillProcess(string exe, ZenvibexLogger log)
        {
            // GetProcessesByName expects a name without its extension, so a path ending in
            // Installer.exe matches processes named Installer.
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
            {
                process.Kill();
                log.Info("Killed process {0} ({1})", process.Id, exe);
            }
        }

        public static ServiceInfo[] GetStationServices(ZenvibexLogger log)
        {
            log.Debug("Reading station services from the settings");
            return ChStatSettings.Current.StationServices;
        }

        public static void SuspendWindows(ZenvibexLogger log)
        {
            log.Info("Suspending Windows");
            WindowsCE.PowerManager.Suspend();
        }
    }
}
