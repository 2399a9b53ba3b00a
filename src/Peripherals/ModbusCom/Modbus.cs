/*
 * Acts as Modbus RTU master over one SerialPort, which Create opens from the settings. A request
 * is an 8-byte frame from BuildMessage, passed to Request through ReadRegisters or
 * PresetSingleRegister. Request holds the instance lock for all its tries. It writes the frame,
 * reads up to the expected answer length, and accepts the answer only if the slave, the function
 * and the CRC match. The version reads build on this, and a failure shows up as false plus
 * warnings in the log.
 */
using System;
using System.IO.Ports;
using Zenvibex.MobEl.ChargingStation.Common;
using Zenvibex.MobEl.ChargingStation.Common.Dal;

namespace Zenvibex.MobEl.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// Modbus RTU master on the station bus. One request at a time, across threads; each request
    /// is tried MaxTries times, and a request without a valid answer returns false.
    /// </summary>
    public class Modbus
    {
        private static readonly ZenvibexLogger log = ZenvibexLogger.GetLogger();
        private readonly object sync = new object();

        public ModbusSerialPort Port { get; private set; }
        /// <summary>
        /// A silent slave costs about one read timeout per try, so 3 tries at 500 ms take about 1.5
        /// s.
        /// </summary>
        public int MaxTries { get; set; } = 3;
        /// <summary>
        /// When set, every frame sent and received is logged in hex at DEBUG.
        /// </summary>
        public bool MakeVerboseLogs { get; set; }

        /// <summary>Opens the settings' Modbus port at 115200 baud, 8N1, read timeout 500 ms.</summary>
        public static Modbus Create()
        {
            SerialPort port = new SerialPort(ChStatSettings.Current.ModbusPortName, 115200, Parity.None, 8, StopBits.One);
            port.ReadTimeout = 500;
            port.Open();
            return new Modbus { Port = new ModbusSerialPort(port) };
        }

        /// <summary>Fills the 8-byte request: slave, function, start, count and the CRC, low byte first.</summary>
        public void BuildMessage(byte slave, byte function, ushort start, ushort count, ref byte[] message)
        {
            // message must hold at least 8 bytes. For function 6, PresetSingleRegister passes the
            // register value as count.
            message[0] = slave;
            message[1] = function;
            message[2] = (byte)(start >> 8);
            message[3] = (byte)start;
            message[4] = (byte)(count >> 8);
            message[5] = (byte)count;
            // The CRC goes out low byte first, unlike start and count, which are big-endian.
            ushort crc = Crc(message, 6);
            message[6] = (byte)crc;
            message[7] = (byte)(crc >> 8);
        }

        public bool ReadRegisters(byte[] message, int count, ref byte[] response)
        {
            // A function 3 answer is slave, function, byte count, 2 bytes a register and the CRC,
            // so 2 registers give 9 bytes.
            return Request(message, 5 + 2 * count, ref response);
        }

        /// <summary>Function 6, answered by its echo.</summary>
        public bool PresetSingleRegister(ushort register, byte slave, ushort value)
        {
            byte[] message = new byte[8];
            byte[] response = null;
            BuildMessage(slave, 6, register, value, ref message);
            // A correct echo is as long as the request, so 8 bytes are expected.
            return Request(message, message.Length, ref response);
        }

        /// <summary>
        /// Reads the firmware version (register 100) and the bootloader's XModem version (101),
        /// major in the high byte. Unanswered: false and all four values 0.
        /// </summary>
        public bool GetRawVersionOfSlave(byte slave, out byte major, out byte minor, out byte xModemMajor, out byte xModemMinor)
        {
            byte[] message = new byte[8];
            byte[] response = null;
            // Reads 2 registers from register 100; the payload sits at offsets 3 to 6 of the
            // 9-byte answer.
            BuildMessage(slave, 3, 100, 2, ref message);
            bool answered = ReadRegisters(message, 2, ref response);
            if (!answered)
                response = new byte[9];
            major = response[3];
            minor = response[4];
            xModemMajor = response[5];
            xModemMinor = response[6];
            return answered;
        }

        public string GetFormattedVersionOfSlave(byte slave)
        {
            byte major, minor, xModemMajor, xModemMinor;
            if (!GetRawVersionOfSlave(slave, out major, out minor, out xModemMajor, out xModemMinor))
                return "unknown";
            // For example, "2.5 (XModem 1.0)" when register 100 holds 0x0205 and register 101
            // holds 0x0100.
            return string.Format("{0}.{1} (XModem {2}.{3})", major, minor, xModemMajor, xModemMinor);
        }

        private bool Request(byte[] message, int expectedLength, ref byte[] response)
        {
            SerialPort port = Port.GetNetSerialPort();
            lock (sync)
            {
                // Another thread's request waits until this one succeeds or uses up all its tries.
                for (int attempt = 1; attempt <= MaxTries; attempt++)
                {
                    // Drops leftover bytes, such as a late answer to an earlier request, so they
                    // are not taken as this reply.
                    port.DiscardInBuffer();
                    port.Write(message, 0, message.Length);
                    if (MakeVerboseLogs)
                        log.Debug("Modbus sent " + BitConverter.ToString(message));
                    byte[] answer = new byte[expectedLength];
                    int received = 0;
                    try
                    {
                        // Read can return fewer bytes than asked, hence the loop. A timeout ends
                        // it with whatever arrived, and the length check below then rejects the
                        // answer.
                        while (received < expectedLength)
                            received += port.Read(answer, received, expectedLength - received);
                    }
                    catch (TimeoutException)
                    {
                    }
                    if (MakeVerboseLogs)
                        log.Debug("Modbus received " + BitConverter.ToString(answer, 0, received));
                    // An exception reply is shorter and carries the function code with 0x80 set,
                    // so it fails these checks and counts as a failed try.
                    ushort crc = Crc(answer, expectedLength - 2);
                    if (received == expectedLength && answer[0] == message[0] && answer[1] == message[1]
                        && answer[expectedLength - 2] == (byte)crc && answer[expectedLength - 1] == (byte)(crc >> 8))
                    {
                        response = answer;
                        return true;
                    }
                    log.Warn("No valid answer from slave {0}, try {1} of {2}", message[0], attempt, MaxTries);
                }
            }
            return false;
        }

        /// <summary>CRC-16/MODBUS of the first length bytes.</summary>
        private static ushort Crc(byte[] data, int length)
        {
            // Initial value 0xFFFF, reflected polynomial 0xA001. For example, 01 03 00 00 00 01
            // gives 0x0A84, sent as 84 0A.
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
