// Stand-in for the devices on the station bus: the slaves that the installer talks to over Modbus
// RTU and XModem. It opens a pseudo-terminal, makes LINK a symbolic link to it and answers as the
// slaves listed; slave 44, the upload router, is always there.
//   dotnet run --project stubs/StationDevices -- LINK SLAVE=MAJOR.MINOR ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

internal static class StationDevices
{
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);
    [DllImport("libc")] private static extern int poll(ref PollFd fds, uint count, int timeout);
    [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);

    private const int ReadWrite = 2, NoControllingTerminal = 0x100;
    private const byte SOH = 0x01, EOT = 0x04, ACK = 0x06, NAK = 0x15;
    private static readonly Dictionary<int, int> versions = new Dictionary<int, int> { { 44, 0 } };
    private static int master;
    private static int bootloaderSlave = 0;
    private static List<byte> upload = null;

    private static void Main(string[] args)
    {
        foreach (string slave in args.Skip(1))
        {
            string[] parts = slave.Split('=', '.');
            versions[int.Parse(parts[0])] = int.Parse(parts[1]) << 8 | int.Parse(parts[2]);
        }
        master = posix_openpt(ReadWrite | NoControllingTerminal);
        grantpt(master);
        unlockpt(master);
        string terminal = Marshal.PtrToStringAnsi(ptsname(master));
        // The terminal's own end stays open in raw mode, so that the link works before and
        // between the installer's runs.
        int terminalEnd = open(terminal, ReadWrite | NoControllingTerminal);
        byte[] termios = new byte[256];
        tcgetattr(terminalEnd, termios);
        cfmakeraw(termios);
        tcsetattr(terminalEnd, 0, termios);
        File.Delete(args[0]);
        File.CreateSymbolicLink(args[0], terminal);
        Console.WriteLine("Station devices on " + args[0] + " -> " + terminal);
        List<byte> burst = new List<byte>();
        byte[] buffer = new byte[4096];
        while (true)
        {
            // A frame ends with a silence, as in Modbus RTU.
            PollFd fd = new PollFd { Fd = master, Events = 1 };
            if (poll(ref fd, 1, burst.Count == 0 ? -1 : 5) > 0)
            {
                nint count = read(master, buffer, buffer.Length);
                burst.AddRange(buffer.Take((int)Math.Max(count, 0)));
                continue;
            }
            Answer(burst.ToArray());
            burst.Clear();
        }
    }

    private static void Answer(byte[] frame)
    {
        if (upload != null)
            TakeUpload(frame);
        else if (frame.Length == 8 && Crc(frame, 0, 6, 0xFFFF, true) == (frame[6] | frame[7] << 8) && versions.ContainsKey(frame[0]))
            AnswerModbus(frame);
        else if (frame.Length == 1 && bootloaderSlave != 0)
        {
            Console.WriteLine("slave " + bootloaderSlave + ": bootloader connected with key " + frame[0]);
            upload = new List<byte>();
            Send(new byte[] { (byte)'C' });
        }
    }

    private static void AnswerModbus(byte[] request)
    {
        int slave = request[0], function = request[1];
        int start = request[2] << 8 | request[3], value = request[4] << 8 | request[5];
        Console.WriteLine("slave " + slave + ": function " + function + " register " + start + " value " + value);
        // This stub gives no reply to functions other than 3 and 6, where a standard Modbus slave
        // answers with an exception code.
        if (function == 3)
        {
            List<byte> answer = new List<byte> { request[0], 3, (byte)(2 * value) };
            // Any register count is served here, whereas a standard slave rejects more than 125
            // registers with an exception.
            for (int register = start; register < start + value; register++)
            {
                int content = register == 100 ? versions[slave] : register == 101 ? 0x0100 : 0;
                answer.Add((byte)(content >> 8));
                answer.Add((byte)content);
            }
            int crc = Crc(answer.ToArray(), 0, answer.Count, 0xFFFF, true);
            answer.Add((byte)crc);
            answer.Add((byte)(crc >> 8));
            Send(answer.ToArray());
        }
        else if (function == 6)
        {
            Send(request);
            if (slave == 44 && start == 10)
            {
                bootloaderSlave = versions.ContainsKey(value) ? value : 0;
                if (bootloaderSlave != 0)
                    Console.WriteLine("slave " + value + ": restarted into its bootloader");
            }
            else if (start == 30 && value == 1)
                Console.WriteLine("slave " + slave + ": ARM board restarted");
        }
    }

    private static void TakeUpload(byte[] frame)
    {
        if (frame.Length == 1 && frame[0] == EOT)
        {
            Send(new byte[] { ACK });
            int length = upload.Count;
            while (length > 0 && upload[length - 1] == 0x1A)
                length--;
            File.WriteAllBytes("slave" + bootloaderSlave + ".bin", upload.Take(length).ToArray());
            Console.WriteLine("slave " + bootloaderSlave + ": firmware of " + length + " bytes received");
            upload = null;
            bootloaderSlave = 0;
            return;
        }
        byte expected = (byte)(upload.Count / 128 + 1);
        // A block resent after a lost ACK repeats the previous number, so it is NAKed here,
        // whereas an XModem receiver ACKs it and discards it.
        bool valid = frame.Length == 133 && frame[0] == SOH && frame[1] == expected && frame[2] == 255 - expected
            && Crc(frame, 3, 128, 0, false) == (frame[131] << 8 | frame[132]);
        if (valid)
            upload.AddRange(frame.Skip(3).Take(128));
        Send(new byte[] { valid ? ACK : NAK });
    }

    private static void Send(byte[] data)
    {
        write(master, data, data.Length);
    }

    /// <summary>CRC-16/MODBUS when reflected, else CRC-16/XMODEM.</summary>
    private static int Crc(byte[] data, int offset, int count, int crc, bool reflected)
    {
        for (int i = offset; i < offset + count; i++)
        {
            crc ^= reflected ? data[i] : data[i] << 8;
            for (int bit = 0; bit < 8; bit++)
            {
                if (reflected)
                    crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
                else
                    crc = (crc & 0x8000) != 0 ? (crc << 1 ^ 0x1021) & 0xFFFF : crc << 1 & 0xFFFF;
            }
        }
        return crc;
    }
}
