/*
 * Polls the I/O controller on a background thread. Start launches a loop that builds one read
 * request for registers 1 to 21. Once InitializationComplete has been called, the loop sends that
 * request every second through the shared Modbus lock. Stop signals the event and joins the
 * thread.
 */
using System.Threading;
using Zenvibex.MobEl.ChargingStation.Common.Dal;

namespace Zenvibex.MobEl.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// Reads the I/O controller's 21 status registers once a second on a background thread, once
    /// InitializationComplete was called.
    /// </summary>
    public class ModbusListener
    {
        private readonly Modbus modbus;
        private readonly ManualResetEvent stopRequested = new ManualResetEvent(false);
        /// <summary>
        /// volatile lets the polling thread see a flag set by another thread without a lock.
        /// </summary>
        private volatile bool initialized = false;
        private Thread thread = null;

        private ModbusListener(Modbus modbus)
        {
            this.modbus = modbus;
        }

        public static ModbusListener Create(Modbus modbus)
        {
            return new ModbusListener(modbus);
        }

        public void InitializationComplete()
        {
            initialized = true;
        }

        public void Start()
        {
            // Resetting the event lets a stopped listener be started again.
            stopRequested.Reset();
            thread = new Thread(Listen) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            stopRequested.Set();
            if (thread != null)
                thread.Join();
            thread = null;
        }

        private void Listen()
        {
            byte[] message = new byte[8];
            byte[] response = null;
            modbus.BuildMessage(ChStatSettings.Current.IOControllerSlaveNumber, 3, 1, 21, ref message);
            do
            {
                if (initialized)
                    modbus.ReadRegisters(message, 21, ref response);
            }
            while (!stopRequested.WaitOne(1000));
        }
    }
}
