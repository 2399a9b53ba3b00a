/*
 * Formats text by the named culture's rules and shows it across the whole LCD; an unknown culture
 * name throws.
 */
using System.Globalization;

namespace Zenvibex.MobEl.ChargingStation.Common
{
    public static class LcdHelper
    {
        public static void WriteFullScreen(string cultureName, string text, string[] args)
        {
            WindowsCE.Lcd.ShowFullScreen(string.Format(CultureInfo.GetCultureInfo(cultureName), text, args));
        }
    }
}
