/*
 * Addresses the I/O controller as one Modbus slave: it restarts the ARM board through a register
 * write and reads the controller's firmware version as "major.minor".
 */
namespace Zenvibex.MobEl.ChargingStation.Peripherals.ModbusCom
{
    public class IOController
    {
        public class IOConfiguration
        {
            public string SoftwareVersion { get; set; }
        }

        private readonly Modbus modbus;
        private readonly byte slave;

        public IOController(Modbus modbus, byte slave)
        {
            this.modbus = modbus;
            this.slave = slave;
        }

        /// <summary>Register 30 = 1 makes the I/O controller restart the ARM board.</summary>
        public void SendRestartARMCommand()
        {
            modbus.PresetSingleRegister(30, slave, 1);
        }

        public IOConfiguration GetConfiguration()
        {
            byte major, minor, xModemMajor, xModemMinor;
            modbus.GetRawVersionOfSlave(slave, out major, out minor, out xModemMajor, out xModemMinor);
            // An unanswered read gives "0.0", because GetRawVersionOfSlave then sets all its
            // outputs to 0.
            return new IOConfiguration { SoftwareVersion = major + "." + minor };
        }
    }
}
