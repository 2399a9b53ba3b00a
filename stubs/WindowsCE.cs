// Stand-in for the parts of the station's Windows CE that this machine lacks: the LCD, the power
// manager and the service manager. The LCD shows its screen on the console, a suspend ends the
// process with exit code 0 as the station goes down, and the service manager prints the control
// code sent to a service.
using System;

namespace WindowsCE
{
    public static class Lcd
    {
        public static void ShowFullScreen(string text)
        {
            Console.WriteLine("[LCD] " + text);
        }
    }

    public static class PowerManager
    {
        public static void Suspend()
        {
            Console.WriteLine("[Power manager] suspend");
            Environment.Exit(0);
        }
    }

    public static class ServiceManager
    {
        public static void SendControlCode(Guid service, int code)
        {
            Console.WriteLine("[Service manager] control code " + code + " sent to " + service);
        }
    }
}
