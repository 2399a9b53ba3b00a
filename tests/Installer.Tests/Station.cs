/*
 * Sets up a throwaway station for the end-to-end tests. It has a temporary root folder holding the
 * installer's settings, state, events and download files. It also runs a bus devices program
 * serving the Modbus link named bus. That program and each installer run are started through
 * dotnet with the root as working directory, so relative names resolve inside it. Dispose stops
 * the devices program and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Installer.Tests
{
    /// <summary>A temporary station folder, with the bus devices' stand-in on its own link "bus".</summary>
    internal sealed class Station : IDisposable
    {
        /// <summary>
        /// The names keep backslashes. Where only '/' separates paths, each one is a single file or
        /// folder name inside Root.
        /// </summary>
        public const string Settings = "NANDFlash\\Zenvibex\\ChargingStationSettings.xml";
        public const string State = "NANDFlash\\Zenvibex\\StationState.xml";
        public const string Events = "NANDFlash\\Zenvibex\\MonitoringEvents.txt";
        public const string Download = "NANDFlash\\Zenvibex\\NovaInstalacija\\";
        /// <summary>
        /// Download ends in a backslash and '/' is appended, so the job list sits inside the
        /// Download folder.
        /// </summary>
        public const string JobList = Download + "/InstallDetails.txt";
        /// <summary>
        /// Each Station gets its own new temporary folder, so tests never share files.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("station").FullName;
        private readonly Process devices;
        private readonly StringBuilder devicesOutput = new StringBuilder();

        /// <summary>
        /// settings is an XML fragment placed inside ChStatSettings after the port name. slaves are
        /// passed to the devices program after the port name bus.
        /// </summary>
        public Station(string settings, params string[] slaves)
        {
            Directory.CreateDirectory(Path.Combine(Root, Download));
            Write(Settings, "<ChStatSettings>\n<ModbusPortName>bus</ModbusPortName>\n" + settings + "</ChStatSettings>");
            devices = Start("StationDevices.dll bus " + string.Join(" ", slaves));
            // Lines arrive on another thread, hence the lock shared with DevicesOutput.
            devices.OutputDataReceived += (sender, line) => { lock (devicesOutput) devicesOutput.AppendLine(line.Data); };
            devices.BeginOutputReadLine();
            // Waits up to 100 × 100 ms = 10 s for the devices program to create bus in Root, then
            // carries on whether or not it exists.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(Root, "bus")); i++)
                Thread.Sleep(100);
        }

        /// <summary>Runs the installer; with standard input closed, the reset is cancelled.</summary>
        public string Run(bool keepInputOpen = false)
        {
            Process installer = Start("Installer.dll");
            if (!keepInputOpen)
                installer.StandardInput.Close();
            // Reading all output before WaitForExit keeps the installer from blocking on a full
            // output pipe.
            string output = installer.StandardOutput.ReadToEnd();
            installer.WaitForExit();
            return output;
        }

        /// <summary>
        /// Kills the devices program and waits, so all of its output has been collected. The bus is
        /// gone afterwards.
        /// </summary>
        public string DevicesOutput()
        {
            devices.Kill();
            devices.WaitForExit();
            lock (devicesOutput)
                return devicesOutput.ToString();
        }

        public void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(Root, name), text);
        }

        public string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Root, name));
        }

        public void Dispose()
        {
            // DevicesOutput may already have ended it.
            if (!devices.HasExited)
                devices.Kill();
            Directory.Delete(Root, true);
        }

        private Process Start(string arguments)
        {
            // arguments begins with the dll name and may carry further arguments, all appended to
            // the test output folder's path.
            return Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, arguments))
            {
                WorkingDirectory = Root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
        }
    }
}
