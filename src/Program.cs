/*
 * Installs pending software jobs on a charging station and then restarts it. Main stops the main
 * station process, loads the job list into StationState and opens a Modbus link to the IO
 * controller. It checks the version reported by the IEC61851 slave and, if that passes, runs each
 * pending or failed job in turn: a settings update, a file copy of Operations, or an XModem
 * firmware upload over the Modbus serial port. Each job's result sets its status, and the counts
 * pick the overall status and monitoring event. ResetWithOptionToExit then gives ten seconds for a
 * console ENTER to cancel before Reset restarts the hardware.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Zenvibex.MobEl.ChargingStation.Common;
using Zenvibex.MobEl.ChargingStation.Common.BE;
using Zenvibex.MobEl.ChargingStation.Common.Dal;
using Zenvibex.MobEl.ChargingStation.Common.Resources;
using Zenvibex.MobEl.ChargingStation.Peripherals.FirmwareUpdate;
using Zenvibex.MobEl.ChargingStation.Peripherals.ModbusCom;
namespace Zenvibex.MobEl.ChargingStation.Installer
{
    /// <summary>
    /// All members are static and share one Modbus instance, one XModem instance and the reset
    /// timer, so everything runs on the Main thread apart from the timer callback.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Relative folder that holds the unpacked installation package: InstallDetails.txt,
        /// InstallationFiles.xml, UpdatedSettings.txt and the firmware files named in the job list.
        /// </summary>
        private const string swInstalledPath = "NANDFlash\\Zenvibex\\NovaInstalacija\\";
        private const string settingsDir = "NANDFlash\\Zenvibex\\";
        /// <summary>
        /// Live station settings file; it is backed up to the same name with .bak and scanned as
        /// text by CheckForOldSetting_MaxChargingPowerKWh.
        /// </summary>
        private const string settingsFile = settingsDir + "ChargingStationSettings.xml";

        /// <summary>
        /// Filled by StopMainService and read by StopAllServices, which kills each listed
        /// executable.
        /// </summary>
        private static ServiceInfo[] _servicesToQuit = null;
        private static List<Service> _managedServices = null;
        private static ZenvibexLogger storedLog = ZenvibexLogger.GetLogger();
        private static LanguageRes language = LanguageRes.GetDefaultLanguage();
        /// <summary>
        /// Created disarmed (both periods Infinite); ResetWithOptionToExit arms it for one shot
        /// after 10 s, and Reset is its callback.
        /// </summary>
        private static Timer _resetTimer = new Timer(Reset, null, Timeout.Infinite, Timeout.Infinite);
        /// <summary>
        /// Cleared once ENTER is read, so a timer callback that fires afterwards does nothing.
        /// </summary>
        private static bool _shouldReset = true;
        private static Modbus _modbus = null;
        private static ModbusListener _listener = null;
        /// <summary>
        /// Created lazily by GetXModem and reused for every firmware job.
        /// </summary>
        private static XModem _xModem = null;
        private static string InstallationListFile = Path.Combine(swInstalledPath, "InstallationFiles.xml");

        private static void Main(string[] args)
        {
            ZenvibexLogger.SetLoggerName("Installer", ZenvibexLogger.LevelEnum.DEBUG);
            Utils.Info(storedLog, "Installer 2.0.3.0 started");
            LcdHelper.WriteFullScreen(language.CultureName, language.FullLcd_PleaseWait, new string[0]);
            byte[] messageBuffer = new byte[8];
            byte[] response = null;
            try
            {
                // The main process is killed first, so it does not use the serial port or settings
                // files while the installer works; a failure is only logged.
                StopMainService();
                _modbus = Modbus.Create();
                _modbus.MaxTries = 1;
                // One request is built here and resent unchanged before the job list is read and
                // before every job; the log text says this feeds the watchdog.
                _modbus.BuildMessage(ChStatSettings.Current.IOControllerSlaveNumber, 3, 1, 21, ref messageBuffer);
                string fileName = Path.Combine(swInstalledPath, "InstallDetails.txt");
                // Loading the details and writing StationState straight away persists the job list
                // before any installation starts.
                StationState.Current.SwInstallation.Details = InstallationDetails.ReadFromFile(fileName);
                StationState.Current.WriteToFile(storedLog);
                storedLog.Debug("Sending general interrogation message to feed the watchdog");
                _modbus.ReadRegisters(messageBuffer, 21, ref response);
                int count = StationState.Current.SwInstallation.Details.Count;
                Utils.Debug(storedLog, "totalInstallations = " + count);
                List<InstallationDetails> details = StationState.Current.SwInstallation.Details;
                // Failed jobs count as pending, so a job that failed on an earlier run is retried
                // on the next run.
                // pendingDetails is a deferred query re-evaluated on each use. Count() runs before
                // any status changes, so requiredInstallations holds the number of jobs to
                // attempt. The loops below re-filter, and that is harmless only because they set
                // the statuses the filter tests.
                IEnumerable<InstallationDetails> pendingDetails = details.Where(inst => inst.Status == SwInstallationStatusEnum.Pending || inst.Status == SwInstallationStatusEnum.Failed);
                int requiredInstallations = pendingDetails.Count();
                Utils.Debug(storedLog, "requiredInstallations = " + requiredInstallations);
                int successfulInstallations = 0;
                bool updateAllowedByBootloader = false;
                byte major, minor, xModemMajor, xModemMini;
                // The IEC61851 slave's version decides whether any job runs at all, for settings
                // and Operations jobs too, not just firmware.
                bool versionRead = _modbus.GetRawVersionOfSlave(ChStatSettings.Current.IEC61851SlaveNumber, out major, out minor, out xModemMajor, out xModemMini);
                // The condition parses as (versionRead && major > 3) || (major == 3 && minor >= 2), so
                // a 3.2 or later reading passes even when versionRead is false. Any other reading marks
                // every pending job Failed and installs nothing.
                if (versionRead && major > 3 || major == 3 && minor >= 2)
                {
                    storedLog.Info("IEC version {0}.{1})", major, minor);
                    updateAllowedByBootloader = true;
                }
                else
                {
                    Utils.Error(storedLog, string.Format("Can't install upgrade, because of possible bootloader issue ( IEC version {0}.{1})", major, minor));
                    foreach (InstallationDetails inst in pendingDetails)
                    {
                        inst.Status = SwInstallationStatusEnum.Failed;
                    }
                }
                if (updateAllowedByBootloader)
                {
                    // Each job's status is set to Completed or Failed in this loop, so a job that
                    // fails here is retried on the next installer run.
                    foreach (InstallationDetails item in pendingDetails)
                    {
                        bool installationSuccess = false;
                        byte slaveNumber = 0;
                        Utils.Debug(storedLog, "Installing " + item.Target);
                        storedLog.Debug("Sending general interrogation message to feed the watchdog");
                        _modbus.ReadRegisters(messageBuffer, 21, ref response);
                        switch (item.Target)
                        {
                            case InstallationTargetEnum.ChStatSettings:
                                {
                                    // Always reported as a success; errors inside are logged and
                                    // do not fail the job.
                                    BackupAndUpdateChStatSettings();
                                    installationSuccess = true;
                                    break;
                                }
                            case InstallationTargetEnum.Operations:
                                {
                                    // A listener is started on the shared Modbus link only while
                                    // Operations files are copied, then stopped; if
                                    // InstallOperations throws, the outer catch stops it instead.
                                    _listener = ModbusListener.Create(_modbus);
                                    _listener.InitializationComplete();
                                    _listener.Start();
                                    installationSuccess = InstallOperations();
                                    _listener.Stop();
                                    break;
                                }
                            case InstallationTargetEnum.Firmware:
                                {
                                    installationSuccess = InstallFirmware(item.Target, item.Path, ChStatSettings.Current.IEC61851SlaveNumber, 100, 700, GetXModem());
                                    break;
                                }
                            case InstallationTargetEnum.LightDriverFirmwareV1:
                                {
                                    installationSuccess = InstallFirmware(item.Target, item.Path, ChStatSettings.Current.LightDriverSlaveAddress, 100, 700, GetXModem());
                                    break;
                                }
                            case InstallationTargetEnum.FirmwareMeterSocket1:
                                {
                                    // The meter slave address comes from the spot whose SocketCode
                                    // is "1"; with no such spot, address 1 is used (address 2 for
                                    // socket "2" below).
                                    ChStatSettings.ChSpotSettings spot = ChStatSettings.Current.ChargingSpots.FirstOrDefault(cs => cs.SocketCode == "1");
                                    if (spot == null)
                                        slaveNumber = 1;
                                    else
                                        slaveNumber = spot.MeterSlaveNumber;
                                    installationSuccess = InstallFirmware(item.Target, item.Path, slaveNumber, 99, 700, GetXModem());
                                    break;
                                }
                            case InstallationTargetEnum.FirmwareMeterSocket2:
                                {
                                    ChStatSettings.ChSpotSettings spot = ChStatSettings.Current.ChargingSpots.FirstOrDefault(cs => cs.SocketCode == "2");
                                    if (spot == null)
                                        slaveNumber = 2;
                                    else
                                        slaveNumber = spot.MeterSlaveNumber;
                                    installationSuccess = InstallFirmware(item.Target, item.Path, slaveNumber, 100, 700, GetXModem());
                                    break;
                                }
                            case InstallationTargetEnum.FirmwareIOController:
                                {
                                    installationSuccess = InstallFirmware(item.Target, item.Path, ChStatSettings.Current.IOControllerSlaveNumber, 100, 700, GetXModem());
                                    break;
                                }
                            default:
                                {
                                    storedLog.Error("Unknown installation target: " + item.Target);
                                    item.ErrorMessage = "Unknown installation target";
                                    installationSuccess = false;
                                    break;
                                }
                        }
                        Utils.Debug(storedLog, "Instal success: " + installationSuccess);
                        if (installationSuccess)
                        {
                            item.Status = SwInstallationStatusEnum.Completed;
                            successfulInstallations++;
                        }
                        else
                        {
                            item.Status = SwInstallationStatusEnum.Failed;
                        }
                    }
                }
                // Example: 3 required and 3 successful gives Completed; 2 gives
                // PartiallyCompleted; 0 gives Failed. With none required the status is Completed
                // but an ErrorDuringInstallation event is still sent.
                if (requiredInstallations == 0)
                {
                    storedLog.Warn("No installation was required.");
                    StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.Completed;
                    // The downloaded-version flags are cleared only when nothing was needed or
                    // every job succeeded, not on partial or total failure.
                    StationState.Current.IsNewVersionDownloaded = false;
                    StationState.Current.NewVersion = "";
                    MonitoringHelper.SendEvent(EventType.ErrorDuringInstallation, "", "Nothing was installed.", ChargingStatusEnum.Downed);
                }
                else if (requiredInstallations == successfulInstallations)
                {
                    storedLog.Info("Installation was successful");
                    StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.Completed;
                    StationState.Current.IsNewVersionDownloaded = false;
                    StationState.Current.NewVersion = "";
                    MonitoringHelper.SendEvent(EventType.StationInstallationFinished, "", "" + successfulInstallations + " out of " + requiredInstallations + " items were installed.", ChargingStatusEnum.Downed);
                }
                else if (successfulInstallations > 0)
                {
                    storedLog.Info("Installation was partially successful");
                    StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.PartiallyCompleted;
                    MonitoringHelper.SendEvent(EventType.ErrorDuringInstallation, "", "" + successfulInstallations + " out of " + requiredInstallations + " items were installed.", ChargingStatusEnum.Downed);
                }
                else
                {
                    storedLog.Info("Installation has failed");
                    StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.Failed;
                    MonitoringHelper.SendEvent(EventType.ErrorDuringInstallation, "", "Installation failed.", ChargingStatusEnum.Downed);
                }
                // Writes the job statuses and the overall status, then flushes events before the
                // station may restart.
                StationState.Current.WriteToFile(storedLog);
                MonitoringHelper.FlushEvents();
                ResetWithOptionToExit();
            }
            catch (Exception exception)
            {
                // An exception here abandons the remaining jobs. The catch sets no overall status,
                // but ResetWithOptionToExit still writes StationState when it counts a restart.
                storedLog.ErrorException("Sending event ErrorDuringInstallation due to exception:", exception);
                if (_listener != null)
                {
                    _listener.Stop();
                }
                MonitoringHelper.SendEvent(EventType.ErrorDuringInstallation, "", "Station will be restarted due to an exception in installation program.", ChargingStatusEnum.Downed);
                MonitoringHelper.FlushEvents();
                ResetWithOptionToExit();
            }
            ZenvibexLogger.CloseLogger("Program.Main exiting");
        }

        /// <summary>
        /// Must be called after _modbus is created, because it wraps the Modbus port's serial port;
        /// the first call fixes the XModem settings for all later uploads.
        /// </summary>
        private static XModem GetXModem()
        {
            if (_xModem == null)
            {
                _xModem = new XModem(_modbus.Port.GetNetSerialPort(), XModem.Variants.CRC, 26, 4);
            }
            return _xModem;
        }

        /// <summary>
        /// Puts one slave into its bootloader, sends the firmware file over XModem, returns the IO
        /// controller to normal mode and logs the slave's version before and after. The result is
        /// true only when Send reports more than 0 bytes written. Once that is set, a later
        /// exception, such as a failed version read, is logged but the method still returns true.
        /// Every exception is caught, so the caller only sees the bool.
        /// </summary>
        private static bool InstallFirmware(InstallationTargetEnum target, string path, byte slaveAddress, byte deviceConnectKey, int waitMs, XModem xModem)
        {
            bool makeVerboseLogs = false;
            bool installationSuccess = false;
            bool uploadMode = false;
            IOController io = null;
            try
            {
                string versionText;
                // For the IO controller itself the IOController object is built before the reset
                // and reused after the upload to read the version from its configuration.
                if (target == InstallationTargetEnum.FirmwareIOController)
                {
                    storedLog.Info("Version of slave {0} before updating firmware:", slaveAddress);
                    io = new IOController(_modbus, slaveAddress);
                }
                else
                {
                    versionText = _modbus.GetFormattedVersionOfSlave(slaveAddress);
                    storedLog.Info("Version of slave {0} before updating firmware: {1}", slaveAddress, versionText);
                }
                storedLog.Info("Reseting slave {0} to start bootloader and changing IO to upload mode", slaveAddress);
                // This write to the IO controller carries the target slave address and starts
                // upload mode. uploadMode is set right after it so the finally block can undo it
                // if anything below throws.
                _modbus.PresetSingleRegister(10, 44, slaveAddress);
                uploadMode = true;
                storedLog.Info("Uploading {0} to slave {1}", path, slaveAddress);
                // waitMs gives the slave time to enter its bootloader before the upload starts.
                Thread.Sleep(waitMs);
                byte[] firmwareData;
                using (FileStream fileStream = File.OpenRead(path))
                {
                    firmwareData = new byte[fileStream.Length];
                    fileStream.Read(firmwareData, 0, firmwareData.Length);
                }
                // The previous flag is saved so the finally block can restore it even when Send
                // throws; the finally block also leaves upload mode when the upload did not.
                makeVerboseLogs = _modbus.MakeVerboseLogs;
                _modbus.MakeVerboseLogs = true;
                storedLog.Info("There should be no writing through _modbus while _xModem is using serial port. But just in case there is writing, MakeVerboseLogs has been enabled on _modbus");
                int bytesWritten = xModem.Send(deviceConnectKey, firmwareData);
                Utils.Info(storedLog, "XModem sent {0} bytes", bytesWritten);
                _modbus.MakeVerboseLogs = makeVerboseLogs;
                uploadMode = false;
                // The same write with 0 leaves upload mode; uploadMode is cleared first so the
                // finally block does not send it a second time.
                _modbus.PresetSingleRegister(10, 44, 0);
                if (bytesWritten > 0)
                {
                    installationSuccess = true;
                }
                // For any slave other than the IO controller, a further write with the IO
                // controller's own address follows to finish the installation.
                if (target != InstallationTargetEnum.FirmwareIOController)
                {
                    storedLog.Info("Reseting IO Controller to finish installation of slave {0}", slaveAddress);
                    _modbus.PresetSingleRegister(10, 44, ChStatSettings.Current.IOControllerSlaveNumber);
                }
                // The fixed 3 s pause comes before the version read-back.
                Thread.Sleep(3000);
                if (target == InstallationTargetEnum.FirmwareIOController)
                {
                    IOController.IOConfiguration config = io.GetConfiguration();
                    storedLog.Info("Version of slave {0} after updating firmware: SW ver {1}", slaveAddress, config.SoftwareVersion);
                }
                else
                {
                    versionText = _modbus.GetFormattedVersionOfSlave(slaveAddress);
                    storedLog.Info("Version of slave {0} after updating firmware: {1}", slaveAddress, versionText);
                }
            }
            catch (Exception exception)
            {
                storedLog.ErrorException("Exception when installing on slave " + slaveAddress, exception);
            }
            finally
            {
                _modbus.MakeVerboseLogs = makeVerboseLogs;
                if (uploadMode)
                {
                    _modbus.PresetSingleRegister(10, 44, 0);
                }
            }
            return installationSuccess;
        }

        /// <summary>
        /// Copies every top-level folder from the installation list to its destination. Only when
        /// all copies succeed does it back up the settings file, migrate the old
        /// MaxChargingPowerKWh values and apply UpdatedSettings.txt. On failure it sends a
        /// monitoring event and returns false.
        /// </summary>
        private static bool InstallOperations()
        {
            bool success = false;
            // Deserialization errors are not caught here and reach Main's outer catch.
            InstFolder insFolder = GetInstallationFilesData();
            string sourceRoot = insFolder.FullName;
            // A trailing backslash is trimmed so that removing sourceRoot from a folder path
            // leaves a leading backslash, which makes the result a rooted destination path.
            if (sourceRoot.EndsWith("\\"))
            {
                sourceRoot = sourceRoot.Substring(0, sourceRoot.Length - 1);
            }
            for (int i = 0; i < insFolder.Folders.Count; i++)
            {
                bool folderCopied = CopyFolder(insFolder.Folders[i], sourceRoot);
                // The first folder sets success, and later folders can only clear it. Example:
                // results true, false, true give true, false, false. With no folders the loop
                // never runs and success stays false.
                success = (i == 0) ? folderCopied : (success && folderCopied);
            }
            if (success)
            {
                Utils.Debug(storedLog, "Installation of Operations completed successfuly.");
            }
            else
            {
                Utils.Debug(storedLog, "Installation FAILED!");
            }
            if (success)
            {
                // File.Copy here does not overwrite, so an existing .bak is deleted first. A
                // failed backup is logged and the update goes on anyway.
                string settingsBackupPath = settingsDir + "ChargingStationSettings.xml.bak";
                try
                {
                    if (File.Exists(settingsFile))
                    {
                        if (File.Exists(settingsBackupPath))
                        {
                            File.Delete(settingsBackupPath);
                        }
                        File.Copy(settingsFile, settingsBackupPath);
                    }
                }
                catch (Exception exception)
                {
                    storedLog.ErrorException("Could not make copy of the old station settings", exception);
                }
                try
                {
                    // Run before UpdateChStatSettings so the migrated values are in
                    // ChStatSettings.Current before any later WriteToFile of the same object.
                    CheckForOldSetting_MaxChargingPowerKWh();
                }
                catch (Exception exception)
                {
                    storedLog.ErrorException("", exception);
                }
                // The settings were backed up above, before the migration wrote them.
                UpdateChStatSettings();
            }
            else
            {
                MonitoringHelper.SendEvent(EventType.ErrorDuringInstallation, "", "Install program couldn't copy all files for Operations. The station will restart.", ChargingStatusEnum.Downed);
            }
            return success;
        }

        /// <summary>
        /// Backs up the settings file the same way InstallOperations does, then applies
        /// UpdatedSettings.txt. All errors are logged, never thrown.
        /// </summary>
        private static void BackupAndUpdateChStatSettings()
        {
            string settingsBackupPath = settingsDir + "ChargingStationSettings.xml.bak";
            try
            {
                if (File.Exists(settingsFile))
                {
                    if (File.Exists(settingsBackupPath))
                    {
                        File.Delete(settingsBackupPath);
                    }
                    File.Copy(settingsFile, settingsBackupPath);
                }
            }
            catch (Exception exception)
            {
                storedLog.ErrorException("Could not make copy of the old station settings", exception);
            }
            UpdateChStatSettings();
        }

        /// <summary>
        /// Applies name=value lines from UpdatedSettings.txt to ChStatSettings.Current and saves
        /// the file only if at least one line was applied. A missing file is logged and leaves the
        /// settings unchanged.
        /// </summary>
        private static void UpdateChStatSettings()
        {
            try
            {
                string fileName = Path.Combine(swInstalledPath, "UpdatedSettings.txt");
                if (!File.Exists(fileName))
                {
                    storedLog.Info("UpdateChStatSettings: " + fileName + " not found.");
                }
                else
                {
                    storedLog.Info("UpdateChStatSettings: Found " + fileName);
                    ChStatSettings chSs = ChStatSettings.Current;
                    bool changed = false;

                    using (StreamReader sr = File.OpenText(fileName))
                    {
                        string s = null;
                        // Lines are not trimmed, so "DNS = x" gives the name "DNS " and is
                        // rejected as unknown.
                        while ((s = sr.ReadLine()) != null)
                        {
                            if (s == "")
                            {
                                storedLog.Warn("Skipping empty line");
                                continue;
                            }
                            // Only the text before the first '=' and between the first and second
                            // '=' is used; "DNS=a=b" sets DNS to "a".
                            string[] data = s.Split('=');
                            if (data.Length < 2)
                            {
                                storedLog.Warn("Line doesn't have the correct format: " + s);
                                continue;
                            }
                            // A true result counts as a change even if the new value equals the
                            // old one, so the file is rewritten in that case too.
                            bool singleFieldChanged = TryToUpdateSetting(chSs, data[0], data[1]);
                            if (singleFieldChanged)
                            {
                                changed = true;
                            }
                        }
                    }
                    if (changed)
                    {
                        chSs.WriteToFile(storedLog);
                    }
                }
            }
            catch (Exception e)
            {
                storedLog.ErrorException("", e);
            }
        }

        /// <summary>
        /// Sets one of four known settings by exact, case-sensitive name and returns true. An
        /// unknown name, or a protocol value that Enum.Parse rejects, is logged and returns false.
        /// The enum match ignores case, so "soap" and "SOAP" both parse if such a member exists.
        /// </summary>
        private static bool TryToUpdateSetting(ChStatSettings sett, string name, string value)
        {
            storedLog.Info("Updating {0} to {1}", name, value);
            try
            {
                switch (name)
                {
                    case "DNS":
                        sett.DNS = value;
                        return true;
                    case "MonitoringCommunicationProtocol":
                        try
                        {
                            CentralSystemCommProtocolEnum protocol = (CentralSystemCommProtocolEnum)Enum.Parse(typeof(CentralSystemCommProtocolEnum), value, true);
                            sett.MonitoringCommunicationProtocol = protocol;
                            return true;
                        }
                        catch (Exception)
                        {
                            storedLog.Error("Couldn't parse " + value + " to CentralSystemCommProtocolEnum");
                        }
                        return false;
                    case "MonitoringWSAddress":
                        sett.MonitoringWSAddress = value;
                        return true;
                    case "AuthenticationMethodVersion":
                        sett.AuthenticationMethodVersion = value;
                        return true;
                }
                storedLog.Error("TryToUpdateSetting: unknown setting '{0}'", name);
                return false;
            }
            catch (Exception exception)
            {
                storedLog.ErrorException("TryToUpdateSetting could not update name=" + name + " value=" + value, exception);
            }
            return false;
        }

        /// <summary>
        /// Reads the settings file as plain text, not XML, and takes a MaxChargingPowerKWh value
        /// from the lines after SocketCode 1 and SocketCode 2. If any was found, it turns each into
        /// a per-socket current limit, sums them into MaxCurrentForStation and saves the settings.
        /// Read errors are logged, and any values already read are still applied.
        /// </summary>
        private static void CheckForOldSetting_MaxChargingPowerKWh()
        {
            bool maxChargingPowerKWhWasFound = false;
            float[] maxChargingPowerKWh = new float[2];
            StreamReader sr = null;
            try
            {
                sr = File.OpenText(settingsFile);
                string s = null;
                // Stays -1 until a SocketCode 1 or 2 line is seen, so power values before the
                // first socket are ignored. Another SocketCode value keeps the previous index.
                int socketIdx = -1;
                // Matches a whole element holding an unsigned decimal such as 22, 7.4 or .5, and
                // captures the number in group 1.
                Regex regex = new Regex("<MaxChargingPowerKWh>((?:\\d*\\.)?\\d+)<\\/MaxChargingPowerKWh>");
                while ((s = sr.ReadLine()) != null)
                {
                    s = s.Trim();
                    if (s.StartsWith("<SocketCode>"))
                    {
                        if (s == "<SocketCode>1</SocketCode>")
                        {
                            socketIdx = 0;
                        }
                        else if (s == "<SocketCode>2</SocketCode>")
                        {
                            socketIdx = 1;
                        }
                    }
                    if (socketIdx < 0)
                    {
                        continue;
                    }
                    Match match = regex.Match(s);
                    if (match.Groups.Count <= 1)
                    {
                        continue;
                    }
                    string kwhString = match.Groups[1].Value;
                    float kwh = 0f;
                    try
                    {
                        maxChargingPowerKWhWasFound = true;
                        kwh = float.Parse(kwhString, CultureInfo.InvariantCulture);
                    }
                    catch (Exception e)
                    {
                        storedLog.ErrorException("Couldn't parse " + kwhString + " into float", e);
                    }
                    storedLog.Debug("MaxChargingPowerKWh on socket idx{0} = {1}", socketIdx, kwh);
                    // A value that fails to parse is stored as 0, which later selects the 10 A
                    // default.
                    maxChargingPowerKWh[socketIdx] = kwh;
                }
            }
            catch (Exception exception)
            {
                storedLog.ErrorException("Could not read MaxChargingPowerKWh", exception);
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }
            // Socket indexes 0 and 1 are read by position from ChargingSpots, not by SocketCode,
            // so at least two spots must exist.
            if (maxChargingPowerKWhWasFound)
            {
                storedLog.Debug("maxChargingPowerKWhWasFound, fixing CustomMaxCurrentForSocket...");
                int maxCurrentForStation = 0;
                for (int socketNum = 0; socketNum < 2; socketNum++)
                {
                    ChStatSettings.ChSpotSettings spot = ChStatSettings.Current.ChargingSpots[socketNum];
                    // The default is 10 A; a positive power is converted at 230 V, single or three
                    // phase, and the fraction is dropped by the int cast.
                    int customMaxCurrentForSocket = 10;
                    if (maxChargingPowerKWh[socketNum] > 0f)
                    {
                        customMaxCurrentForSocket = (int)Utils.KWhToAmpers(maxChargingPowerKWh[socketNum], 230f, spot.IsChargingPowerThreePhase);
                    }
                    spot.CustomMaxCurrentForSocket = customMaxCurrentForSocket;
                    storedLog.Debug("Setting CustomMaxCurrentForSocket on socket idx{0} = {1}", socketNum, customMaxCurrentForSocket);
                    // Example: 16 A on the first socket and no value on the second gives
                    // MaxCurrentForStation = 16 + 10 = 26.
                    maxCurrentForStation += customMaxCurrentForSocket;
                    spot.MinChargingCurrentThreePhase = 6;
                    storedLog.Debug("Setting MinChargingCurrentThreePhase to 6A");
                }
                ChStatSettings.Current.MaxCurrentForStation = maxCurrentForStation;
                storedLog.Debug("Setting MaxCurrentForStation to" + maxCurrentForStation);
                ChStatSettings.Current.WriteToFile(storedLog);
            }
        }

        /// <summary>
        /// Arms a 10 s restart that a line from the console can cancel, unless the persisted
        /// restart counter is already above 5. Example: counter 5 passes the check, becomes 6 and
        /// is saved; the next call sees 6 and does not restart.
        /// </summary>
        private static void ResetWithOptionToExit()
        {
            if (StationState.Current.SwInstallation.InstallerRestarts > 5)
            {
                Utils.Error(storedLog, "There were more than 5 restarts by installer. Station will NOT restart.");
            }
            else
            {
                StationState.Current.SwInstallation.InstallerRestarts++;
                // The counter is saved before the wait, so it is on file even if the restart
                // happens.
                StationState.Current.WriteToFile(storedLog);
                Utils.Info(storedLog, "To cancel reset press ENTER...");
                _resetTimer.Change(10000, Timeout.Infinite);
                // Blocks Main until ENTER; if the timer fires first, Reset runs on a timer thread
                // while this call is still waiting.
                Console.ReadLine();
                _shouldReset = false;
                _resetTimer.Change(Timeout.Infinite, Timeout.Infinite);
                Utils.Info(storedLog, "Reset was cancelled by user");
            }
        }

        /// <summary>
        /// Timer callback. Unless ENTER cleared _shouldReset, it sends the restart command to the
        /// IO controller, calls SuspendWindows and disarms the timer. It creates a Modbus instance
        /// if Main failed before making one.
        /// </summary>
        private static void Reset(object notUsed)
        {
            if (_shouldReset)
            {
                if (_modbus == null)
                    _modbus = Modbus.Create();
                IOController ioc = new IOController(_modbus, ChStatSettings.Current.IOControllerSlaveNumber);
                ioc.SendRestartARMCommand();
                Utils.SuspendWindows(storedLog);
                _resetTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Deserializes InstallationFiles.xml into the folder tree used by InstallOperations.
        /// Errors propagate to the caller; the finally block only closes the stream.
        /// </summary>
        private static InstFolder GetInstallationFilesData()
        {
            FileStream fileStream = null;
            InstFolder ins = null;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(InstFolder));
                fileStream = File.OpenRead(InstallationListFile);
                // DTDs are rejected and no resolver is set, so the reader loads no external
                // entities or documents.
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(fileStream, readerSettings))
                {
                    ins = ser.Deserialize(reader) as InstFolder;
                }
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
            }
            return ins;
        }

        /// <summary>
        /// Recreates one listed folder at its destination and replaces each listed file there, then
        /// recurses into the listed subfolders. Returns false if the folder cannot be created or
        /// any file is missing from the source or cannot be copied. Each such failure also sends a
        /// monitoring event.
        /// </summary>
        public static bool CopyFolder(InstFolder sourceFolder, string sourceRoot)
        {
            // Example: sourceRoot X:\Pkg and a folder X:\Pkg\App give the destination \App.
            string destFolder = sourceFolder.FullName.Replace(sourceRoot, "");
            if (!Directory.Exists(destFolder))
            {
                try
                {
                    Directory.CreateDirectory(destFolder);
                }
                catch
                {
                    storedLog.Error("Cannot create folder " + destFolder);
                    MonitoringHelper.SendEvent(EventType.ErrorDuringInstallation, "", "Cannot create folder " + destFolder + ". Install will fail.", ChargingStatusEnum.Downed);
                    return false;
                }
            }
            bool success = true;
            Utils.Info(storedLog, "Destination: " + destFolder);
            string[] sourceFiles = sourceFolder.Files.Select(f => f.FullName).ToArray();
            string[] destFiles = Directory.GetFiles(destFolder);
            // This loop and the next only log differences between the source list and the
            // destination, compared without case; they do not affect the result.
            for (int i = 0; i < sourceFiles.Length; i++)
            {
                int numOfDestinationFilesWithSameName = destFiles.Count(f => f.ToLower() == sourceFiles[i].Replace(sourceRoot, "").ToLower());
                if (numOfDestinationFilesWithSameName == 0)
                {
                    string message = "File " + sourceFiles[i] + " doesn't exist at destination (" + destFolder + "). That is usually normal.";
                    storedLog.Warn(message);
                }
            }
            for (int i = 0; i < destFiles.Length; i++)
            {
                int numOfSourceFilesWithSameName = sourceFiles.Count(f => f.Replace(sourceRoot, "").ToLower() == destFiles[i].ToLower());
                if (numOfSourceFilesWithSameName == 0)
                {
                    string message = "File " + destFiles[i] + " exists only at destination, not in installation list (" + sourceFolder.FullName + "). That can happen with files in Windows folder or those that are auto-generated when station is running.";
                    storedLog.Warn(message);
                }
            }
            // Each destination file is deleted before the copy because File.Copy is called without
            // overwrite. A file whose old copy cannot be deleted is skipped, and that alone does
            // not make the result false.
            foreach (string source in sourceFiles)
            {
                string name = Path.GetFileName(source);
                string destFile = Path.Combine(destFolder, name);
                bool removeSuccess = true;
                try
                {
                    if (File.Exists(destFile))
                    {
                        FileInfo info = new FileInfo(destFile);
                        Utils.Info(storedLog, "    Deleting " + info.FullName);
                        // The read-only attribute is cleared first, because deleting a read-only
                        // file throws.
                        info.Attributes &= ~FileAttributes.ReadOnly;
                        info.Delete();
                    }
                }
                catch (Exception exception)
                {
                    storedLog.WarnException("    Cannot delete " + destFile, exception);
                    removeSuccess = false;
                }
                if (removeSuccess)
                {
                    Utils.Info(storedLog, "    Copying " + source);
                    if (File.Exists(source))
                    {
                        try
                        {
                            File.Copy(source, destFile);
                        }
                        catch
                        {
                            storedLog.Error("    Cannot copy {0} to {1}", source, destFile);
                            MonitoringHelper.SendEvent(EventType.ErrorDuringInstallation, "", "Cannot copy " + source + " to " + destFile + ". Install will fail.", ChargingStatusEnum.Downed);
                            success = false;
                        }
                    }
                    else
                    {
                        storedLog.Error("    Cannot copy {0} to {1}. File doesn't exist.", source, destFile);
                        MonitoringHelper.SendEvent(EventType.ErrorDuringInstallation, "", "Cannot copy " + source + " to " + destFile + ". File doesn't exist. Install will fail.", ChargingStatusEnum.Downed);
                        success = false;
                    }
                }
            }
            string[] subDirs = Directory.GetDirectories(sourceFolder.FullName);
            foreach (InstFolder folder in sourceFolder.Folders)
            {
                // Because of the short-circuit, once success is false the remaining subfolders are
                // not copied.
                success = success && CopyFolder(folder, sourceRoot);
            }
            return success;
        }

        /// <summary>
        /// Deletes every file under path and removes its subfolders, recursing first. Any subfolder
        /// named logs, in any case, is kept with its contents at every level. The root folder
        /// itself stays. A failed file deletion is logged and the walk goes on.
        /// </summary>
        private static void DeleteFiles(string path)
        {
            string[] files = Directory.GetFiles(path);
            foreach (string file in files)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(file);
                    fileInfo.Attributes &= ~FileAttributes.ReadOnly;
                    Utils.Info(storedLog, "Deleting " + fileInfo.FullName);
                    fileInfo.Delete();
                }
                catch (Exception exception)
                {
                    storedLog.ErrorException("", exception);
                }
            }
            string[] subDirs = Directory.GetDirectories(path);
            foreach (string subDir in subDirs)
            {
                if (Path.GetFileName(subDir).ToLower() != "logs")
                {
                    DeleteFiles(subDir);
                    Directory.Delete(subDir);
                }
            }
        }

        /// <summary>
        /// Sends a state change to every managed service and ignores errors, waits 5 s, then kills
        /// each executable in _servicesToQuit. Errors while killing are logged per executable.
        /// </summary>
        private static void StopAllServices()
        {
            if (_managedServices != null)
            {
                foreach (Service s in _managedServices)
                {
                    try
                    {
                        Service.ChangeServiceState(s.ServiceGuid, 6028);
                    }
                    catch
                    {
                    }
                }
            }
            Thread.Sleep(5000);
            if (_servicesToQuit != null)
            {
                foreach (ServiceInfo si in _servicesToQuit)
                {
                    string exe = "unknown";
                    try
                    {
                        exe = si.Executable;
                        Utils.KillProcess(exe, storedLog);
                    }
                    catch (Exception exception)
                    {
                        storedLog.ErrorException("Problems while killing " + exe, exception);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the station's services for later use and kills only the one marked as main. If no
        /// main service is listed, FirstOrDefault returns null and the resulting exception is
        /// logged, so Main carries on.
        /// </summary>
        private static void StopMainService()
        {
            try
            {
                _servicesToQuit = Utils.GetStationServices(storedLog);
                ServiceInfo mainServiceInfo = _servicesToQuit.FirstOrDefault(s => s.IsMainService);
                string mainServiceExecutable = mainServiceInfo.ServiceName.ToLower();
                Utils.KillProcess(mainServiceInfo.Executable, storedLog);
            }
            catch (Exception exception)
            {
                storedLog.ErrorException("", exception);
            }
        }
    }
}
