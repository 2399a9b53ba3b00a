/*
 * Runs the installer end to end against a temporary Station folder and the bus devices program,
 * one scenario per test. Each test writes the settings fragment, slave list and job list it needs,
 * then calls Run. It then checks the settings, state and events files the installer leaves behind.
 * Where the bus matters, it also checks the devices log from DevicesOutput. DevicesOutput stops
 * the devices program, so each test calls it only after its last Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Installer.Tests
{
    /// <summary>One test a job, each running the built installer in a station folder.</summary>
    public class JobTests
    {
        [Fact]
        public void UpdatedSettingsAreApplied()
        {
            // An empty settings fragment leaves only the bus port name in the settings file.
            using (Station station = new Station("", "10=3.2", "20=1.0"))
            {
                // Kept to compare with the backup that the installer must leave beside the
                // settings file.
                string oldSettings = station.Read(Station.Settings);
                station.Write(Station.JobList, "ChStatSettings\n");
                // The lines mix a lowercase value, a line with no '=', a name the installer does
                // not know, and a second, invalid value for a setting already given.
                station.Write(Station.Download + "/UpdatedSettings.txt", "DNS=dns.example\nMonitoringCommunicationProtocol=ocpp16\n"
                    + "MonitoringWSAddress=ws.example\nAuthenticationMethodVersion=2\nno separator\nUnknownSetting=1\nMonitoringCommunicationProtocol=Pigeon\n");
                station.Run();
                string settings = station.Read(Station.Settings);
                Assert.Contains("<DNS>dns.example</DNS>", settings);
                // The lowercase ocpp16 is stored as OCPP16, and the later Pigeon line does not
                // replace it.
                Assert.Contains("<MonitoringCommunicationProtocol>OCPP16</MonitoringCommunicationProtocol>", settings);
                Assert.Contains("<MonitoringWSAddress>ws.example</MonitoringWSAddress>", settings);
                Assert.Contains("<AuthenticationMethodVersion>2</AuthenticationMethodVersion>", settings);
                Assert.DoesNotContain("UnknownSetting", settings);
                // The backup must hold the settings from before the run, not the updated ones.
                Assert.Equal(oldSettings, station.Read(Station.Settings + ".bak"));
                Assert.Contains("<Status>Completed</Status>", station.Read(Station.State));
            }
        }

        [Fact]
        public void OperationsFilesAreCopiedAndOldPowerSettingMigrated()
        {
            // Socket 1 gives only a power of 5.75. Socket 2 is marked three-phase with 11. The run
            // must turn these power entries into the CustomMaxCurrentForSocket values asserted
            // below.
            string spots = "<ChargingSpots>\n<ChSpotSettings>\n<SocketCode>1</SocketCode>\n<MaxChargingPowerKWh>5.75</MaxChargingPowerKWh>\n</ChSpotSettings>\n"
                + "<ChSpotSettings>\n<SocketCode>2</SocketCode>\n<IsChargingPowerThreePhase>true</IsChargingPowerThreePhase>\n"
                + "<MaxChargingPowerKWh>11</MaxChargingPowerKWh>\n</ChSpotSettings>\n</ChargingSpots>\n";
            using (Station station = new Station(spots, "10=3.2", "20=1.0"))
            {
                // The package folder holds the downloaded files, and InstallationFiles.xml lists
                // them by absolute paths.
                string package = station.Root + "/package";
                Directory.CreateDirectory(package + "/App/Bin");
                Directory.CreateDirectory(station.Root + "/App");
                File.WriteAllText(package + "/App/a.txt", "new a");
                File.WriteAllText(package + "/App/Bin/b.dll", "b");
                station.Write("App/a.txt", "old a");
                // A read-only target checks that an existing protected file is still overwritten.
                File.SetAttributes(station.Root + "/App/a.txt", FileAttributes.ReadOnly);
                station.Write(Station.JobList, "Operations\n");
                // Nested InstFolder elements mirror package, package/App and package/App/Bin, each
                // listing its own files.
                station.Write(Station.Download + "/InstallationFiles.xml", "<InstFolder><FullName>" + package + "/</FullName><Folders>"
                    + "<InstFolder><FullName>" + package + "/App</FullName><Files><InstFile><FullName>" + package + "/App/a.txt</FullName></InstFile></Files><Folders>"
                    + "<InstFolder><FullName>" + package + "/App/Bin</FullName><Files><InstFile><FullName>" + package + "/App/Bin/b.dll</FullName></InstFile></Files></InstFolder>"
                    + "</Folders></InstFolder></Folders></InstFolder>");
                string oldSettings = station.Read(Station.Settings);
                station.Run();
                Assert.Equal(oldSettings, station.Read(Station.Settings + ".bak"));
                Assert.Equal("new a", station.Read("App/a.txt"));
                Assert.Equal("b", station.Read("App/Bin/b.dll"));
                string settings = station.Read(Station.Settings);
                // 25 and 15 are the expected currents for sockets 1 and 2, and the 40 below equals
                // their sum.
                Assert.Contains("<CustomMaxCurrentForSocket>25</CustomMaxCurrentForSocket>", settings);
                Assert.Contains("<CustomMaxCurrentForSocket>15</CustomMaxCurrentForSocket>", settings);
                Assert.Contains("<MaxCurrentForStation>40</MaxCurrentForStation>", settings);
                Assert.Contains("<Status>Completed</Status>", station.Read(Station.State));

                // The job list and InstallationFiles.xml are not rewritten, so the second run
                // repeats the same job with one listed file gone.
                File.Delete(package + "/App/a.txt");
                station.Run();
                Assert.Contains("File doesn't exist. Install will fail.", station.Read(Station.Events));
                Assert.Contains("<Status>Failed</Status>", station.Read(Station.State));
                // Besides the reads before each job, the listener read the status while copying.
                Assert.True(station.DevicesOutput().Split("slave 20: function 3 register 1 ").Length > 5);
            }
        }

        [Fact]
        public void FirmwareIsUploadedAndASilentSlaveFailsItsJob()
        {
            // 300 and 33000 bytes give two images of different sizes. Firmware seeds its bytes
            // with the length, so each image is reproducible.
            byte[] meterFirmware = Firmware(300);
            byte[] ioFirmware = Firmware(33000);
            // Socket 1's meter is slave 5, which is also in the slave list below. No socket 2 is
            // configured.
            string spot = "<ChargingSpots><ChSpotSettings><SocketCode>1</SocketCode><MeterSlaveNumber>5</MeterSlaveNumber></ChSpotSettings></ChargingSpots>\n";
            using (Station station = new Station(spot, "10=3.2", "20=1.0", "5=1.1"))
            {
                File.WriteAllBytes(station.Root + "/meter.bin", meterFirmware);
                File.WriteAllBytes(station.Root + "/io.bin", ioFirmware);
                // There are four jobs: socket 1's meter, the I/O controller, socket 2's meter with
                // no configured socket, and a generic firmware whose file does not exist.
                station.Write(Station.JobList, "FirmwareMeterSocket1=meter.bin\nFirmwareIOController=io.bin\nFirmwareMeterSocket2=meter.bin\nFirmware=missing.bin\n");
                station.Run();
                // Each upload lands as slaveN.bin in the station folder. Socket 1's meter goes to
                // slave 5 and the I/O controller to slave 20.
                Assert.Equal(meterFirmware, File.ReadAllBytes(station.Root + "/slave5.bin"));
                Assert.Equal(ioFirmware, File.ReadAllBytes(station.Root + "/slave20.bin"));
                // No image may appear for socket 2's job, even though it names the same file as
                // socket 1.
                Assert.False(File.Exists(station.Root + "/slave2.bin"));
                string devices = station.DevicesOutput();
                Assert.Contains("slave 5: bootloader connected with key 99", devices);
                // The upload that failed on its missing file still left upload mode.
                string routerWrite = "slave 44: function 6 register 10 value ";
                // The text after the last such write must start with the value 0 and a line end.
                Assert.StartsWith("0\n", devices.Substring(devices.LastIndexOf(routerWrite) + routerWrite.Length));
                Assert.Contains("<Status>PartiallyCompleted</Status>", station.Read(Station.State));
                // The two uploads checked above are the two of four that count as installed.
                Assert.Contains("ErrorDuringInstallation\t\t2 out of 4 items were installed.", station.Read(Station.Events));
            }
        }

        [Fact]
        public void OldBootloaderFailsEveryJob()
        {
            // Unlike the other tests, slave 10 is given 3.1.
            using (Station station = new Station("", "10=3.1", "20=1.0"))
            {
                File.WriteAllBytes(station.Root + "/fw.bin", Firmware(200));
                station.Write(Station.JobList, "Firmware=fw.bin\nChStatSettings\n");
                station.Run();
                // The Firmware job would write slave10.bin, so its absence shows nothing was
                // uploaded.
                Assert.False(File.Exists(station.Root + "/slave10.bin"));
                // Neither job may finish as Completed, not even the ChStatSettings job.
                Assert.DoesNotContain("<Status>Completed</Status>", station.Read(Station.State));
                // Matches the Status element written directly after Details, with the state file's
                // indentation.
                Assert.Contains("</Details>\n    <Status>Failed</Status>", station.Read(Station.State));
                Assert.Contains("Installation failed.", station.Read(Station.Events));
            }
        }

        [Fact]
        public void EmptyJobListClearsTheDownload()
        {
            using (Station station = new Station("", "10=3.2", "20=1.0"))
            {
                // The state claims a downloaded new version, which the run is expected to clear.
                station.Write(Station.State, "<StationState><IsNewVersionDownloaded>true</IsNewVersionDownloaded><NewVersion>2.1</NewVersion></StationState>");
                // A job list holding only a blank line yields no jobs. Even so, the run counts as
                // Completed while the event reports that nothing was installed.
                station.Write(Station.JobList, "\n");
                station.Run();
                string state = station.Read(Station.State);
                Assert.Contains("<Status>Completed</Status>", state);
                Assert.Contains("<IsNewVersionDownloaded>false</IsNewVersionDownloaded>", state);
                Assert.Contains("<NewVersion />", state);
                Assert.Contains("ErrorDuringInstallation\t\tNothing was installed.", station.Read(Station.Events));
            }
        }

        [Fact]
        public void ResetRestartsTheArmBoardUnlessRestartedTooOften()
        {
            using (Station station = new Station("", "10=3.2", "20=1.0"))
            {
                // Empty job list. keepInputOpen leaves standard input open, so the reset is not
                // cancelled.
                station.Write(Station.JobList, "");
                station.Run(keepInputOpen: true);
                Assert.Contains("<InstallerRestarts>1</InstallerRestarts>", station.Read(Station.State));
                // Replaces the counter left by the first run with 6, so the second run refuses the
                // restart.
                station.Write(Station.State, "<StationState><SwInstallation><InstallerRestarts>6</InstallerRestarts></SwInstallation></StationState>");
                Assert.Contains("Station will NOT restart", station.Run(keepInputOpen: true));
                // Splitting on the line gives two parts when it occurs once, so only the first run
                // restarted the ARM board.
                Assert.Equal(2, station.DevicesOutput().Split("slave 20: ARM board restarted").Length);
            }
        }

        [Fact]
        public void MainServiceIsKilled()
        {
            // The process id keeps the executable's name unique to this test run.
            string name = "svc" + Environment.ProcessId;
            string services = "<StationServices><ServiceInfo><ServiceName>Main</ServiceName><Executable>" + name
                + ".exe</Executable><IsMainService>true</IsMainService></ServiceInfo></StationServices>\n";
            using (Station station = new Station(services, "10=3.2", "20=1.0"))
            {
                // A copy of /bin/sleep is started under that name and runs for 60 seconds unless
                // something ends it.
                File.Copy("/bin/sleep", station.Root + "/" + name);
                Process service = Process.Start(station.Root + "/" + name, "60");
                station.Write(Station.JobList, "");
                station.Run();
                // Waiting at most five seconds shows the service ended long before its 60 seconds.
                Assert.True(service.WaitForExit(5000));
            }
        }

        [Fact]
        public void MissingJobListTakesTheExceptionPath()
        {
            // No job list is written. With input closed, the reset prompt is shown and then
            // cancelled.
            using (Station station = new Station("", "10=3.2", "20=1.0"))
            {
                Assert.Contains("To cancel reset press ENTER...", station.Run());
                Assert.Contains("Station will be restarted due to an exception in installation program.", station.Read(Station.Events));
            }
        }

        /// <summary>
        /// The length seeds Random, so equal lengths give equal bytes on every run, and the last
        /// byte is then set to 1. A length below 1 fails on that index.
        /// </summary>
        private static byte[] Firmware(int length)
        {
            byte[] data = new byte[length];
            new Random(length).NextBytes(data);
            data[length - 1] = 1;
            return data;
        }
    }
}
