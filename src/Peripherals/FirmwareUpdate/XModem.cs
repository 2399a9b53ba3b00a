/*
 * Pushes a firmware image to a device bootloader over a serial port that is already open and
 * shared with Modbus. Send first calls Connect, which writes the key byte with a 250 ms timeout
 * until 'C' comes back. It then sends numbered 128-byte blocks, retrying each up to blockTries
 * times, and ends with EOT.
 */
using System;
using System.IO.Ports;

namespace Zenvibex.MobEl.ChargingStation.Peripherals.FirmwareUpdate
{
    /// <summary>XModem-CRC sender: 128-byte blocks, each with its CRC-16/XMODEM, high byte first.</summary>
    public class XModem
    {
        public enum Variants { CRC }

        private const byte SOH = 0x01, EOT = 0x04, ACK = 0x06, CAN = 0x18;
        private const int blockSize = 128;
        private readonly SerialPort port;
        private readonly int connectTries;
        private readonly int blockTries;

        public XModem(SerialPort port, Variants variant, int connectTries, int blockTries)
        {
            this.port = port;
            this.connectTries = connectTries;
            this.blockTries = blockTries;
        }

        /// <summary>
        /// Sends the connect key until the bootloader answers 'C', then the data. Returns the number
        /// of data bytes acknowledged.
        /// </summary>
        public int Send(byte key, byte[] data)
        {
            if (!Connect(key))
                return 0;
            int sent = 0;
            byte blockNumber = 1;
            while (sent < data.Length)
            {
                // A block is 133 bytes: SOH, the block number, 255 minus that number, 128 data
                // bytes and two CRC bytes.
                byte[] block = new byte[blockSize + 5];
                block[0] = SOH;
                block[1] = blockNumber;
                // The number wraps from 255 to 0 as a byte; block 3, for example, carries 252
                // here.
                block[2] = (byte)(255 - blockNumber);
                int length = Math.Min(blockSize, data.Length - sent);
                Array.Copy(data, sent, block, 3, length);
                // A short last block is padded with 0x1A, so a 300-byte image goes out as blocks
                // holding 128, 128 and 44 data bytes, the last with 84 padding bytes.
                for (int i = 3 + length; i < 3 + blockSize; i++)
                    block[i] = 0x1A;
                ushort crc = Crc(block, 3, blockSize);
                block[blockSize + 3] = (byte)(crc >> 8);
                block[blockSize + 4] = (byte)crc;
                int answer = -1;
                // A NAK, a timeout (-1) or any other byte counts as a failed attempt and the block
                // is resent.
                for (int attempt = 0; attempt < blockTries && answer != ACK && answer != CAN; attempt++)
                {
                    port.Write(block, 0, block.Length);
                    answer = ReadAnswer();
                }
                // On CAN or after the last try the transfer stops and no EOT is sent.
                if (answer != ACK)
                    return sent;
                // Only real data is counted, not padding, so a complete transfer returns
                // data.Length.
                sent += length;
                blockNumber++;
            }
            byte[] eot = new byte[] { EOT };
            // The count is returned whether or not the EOT is acknowledged.
            for (int attempt = 0; attempt < blockTries; attempt++)
            {
                port.Write(eot, 0, 1);
                if (ReadAnswer() == ACK)
                    break;
            }
            return sent;
        }

        private bool Connect(byte key)
        {
            // The caller's timeout is restored in finally, so block reads in Send use it, while
            // the connect loop waits only 250 ms per try.
            int readTimeout = port.ReadTimeout;
            port.ReadTimeout = 250;
            try
            {
                for (int attempt = 0; attempt < connectTries; attempt++)
                {
                    // Stale input is dropped on each try, so only a reply to this key can count.
                    port.DiscardInBuffer();
                    port.Write(new byte[] { key }, 0, 1);
                    if (ReadAnswer() == 'C')
                        return true;
                }
                return false;
            }
            finally
            {
                port.ReadTimeout = readTimeout;
            }
        }

        private int ReadAnswer()
        {
            try
            {
                return port.ReadByte();
            }
            catch (TimeoutException)
            {
                // A timeout becomes -1, which never equals ACK, CAN or 'C'.
                return -1;
            }
        }

        private static ushort Crc(byte[] data, int offset, int count)
        {
            // CRC-16/XMODEM, computed over the 128 data bytes only: initial value 0, polynomial
            // 0x1021, most significant bit first.
            ushort crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
