using System.IO.Ports;

namespace Zenvibex.MobEl.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>The serial port that Modbus owns; XModem shares it.</summary>
    public class ModbusSerialPort
    {
        private readonly SerialPort port;

        public ModbusSerialPort(SerialPort port)
        {
            this.port = port;
        }

        public SerialPort GetNetSerialPort()
        {
            return port;
        }
    }
}
