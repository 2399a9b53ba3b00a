/*
 * Holds the LCD texts for one culture. The default is US English, whose CultureName can be passed
 * to LcdHelper.WriteFullScreen.
 */
namespace Zenvibex.MobEl.ChargingStation.Common.Resources
{
    public class LanguageRes
    {
        public string CultureName { get; set; }
        public string FullLcd_PleaseWait { get; set; }

        public static LanguageRes GetDefaultLanguage()
        {
            return new LanguageRes { CultureName = "en-US", FullLcd_PleaseWait = "Please wait..." };
        }
    }
}
