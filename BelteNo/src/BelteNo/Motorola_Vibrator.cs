/*
 * Drives the device's notification LEDs through native NLed calls and uses one of them as a
 * vibrator. Leds writes an LED's OnOffBlink setting and finds the vibrator by scanning LEDs from
 * the highest index down for one whose cycle is not adjustable. Vibrator picks its LED number when
 * constructed, falling back to the ledNumber entry in cfg\vibrator.xml under AppPath when the scan
 * finds none. It then switches that LED on, optionally with a one-shot timer that switches it off
 * again.
 */
using System.Threading;
using System.Windows.Forms;
using BelteNo.Win32API;
namespace BelteNo
{
    public class Leds
    {
        public static void On(int id)
        {
            NLED_SETTINGS_INFO cfg=new NLED_SETTINGS_INFO();
            cfg.LedNum = id;
            // On writes OnOffBlink 2 and Off writes 0, while Vibrator.Start writes 1.
            cfg.OnOffBlink = 2;
            Win32.NLedSetDevice(2, ref cfg);
        }
        public static void SetLedStatus(NLED_SETTINGS_INFO cfg)
        {
            Win32.NLedSetDevice(2, ref cfg);
        }
        public static void Off(int id)
        {
            NLED_SETTINGS_INFO cfg = new NLED_SETTINGS_INFO();
            cfg.LedNum = id;
            cfg.OnOffBlink = 0;
            Win32.NLedSetDevice(2, ref cfg);
        }
        public static int GetVibratorLedNum()
        {
            NLED_COUNT_INFO nci=new NLED_COUNT_INFO();
            int NumLeds=0;
            // This value comes back when no LED matches, and Vibrator checks for it.
            int VibratorLedNumber = 0x29B; //disable vibrator
            NLED_SUPPORTS_INFO supportInfo = new NLED_SUPPORTS_INFO();
            if (Win32.NLedGetDeviceInfo(0, ref nci)==true)
            {
                NumLeds = nci.cLeds;
            }
            // Scans from the last LED down, so with cLeds of 3 it tries indexes 2, 1 and 0, and
            // the highest unconfigurable one wins. If the count query fails, NumLeds stays 0 and
            // the loop does not run.
            for (int i=(NumLeds-1);i>=0;i--)
            {
                supportInfo.Lednum = i;
                Win32.NLedGetDeviceInfo(1, ref supportInfo);
                if (supportInfo.lCycleAdjust == -1) //-1 means unconfigurable
                {
                    VibratorLedNumber = i;
                    break;
                }
            }
            return VibratorLedNumber;
        }
    }
    //Led class that supports motorola vibrator
    public class Vibrator
    {
        /// <summary>
        /// Static, so every instance shares the number chosen by the latest constructor. Only
        /// values below 0x29A count as an LED, and Start and Stop do nothing otherwise.
        /// </summary>
        public static int VibratorLedNumber = 0x29A;
        private static object SynchRoot=new object();
        private System.Threading.Timer myTimer;

        public void Dispose()
        {
            myTimer.Dispose();
        }
        public Vibrator()
        {
            myTimer = new System.Threading.Timer(new TimerCallback(Timeout),null,System.Threading.Timeout.Infinite,System.Threading.Timeout.Infinite);
            VibratorLedNumber = Leds.GetVibratorLedNum();
            if (VibratorLedNumber == 0x29B)  //not found
            {
                string def = Config.ConfigProvider.GetConfig(Config.ConfigProvider.AppPath + @"\cfg\vibrator.xml", "ledNumber");
                if (def != "")
                {
                    // A file value that is not an integer makes int.Parse throw out of the
                    // constructor.
                    VibratorLedNumber = int.Parse(def);
                }
            }
        }
        public void Start()
        {
            Start(int.MaxValue);
        }
        public void Stop()
        {
            if (VibratorLedNumber < 0x29A) Leds.Off(VibratorLedNumber);
        }
        public void Start(int timeout)
        {
            if (VibratorLedNumber < 0x29A)
            {
                NLED_SETTINGS_INFO cfg = new NLED_SETTINGS_INFO();
                cfg.LedNum = VibratorLedNumber;
                cfg.OnOffBlink = 1;

                // int.MaxValue, which the parameterless Start passes, means no timer, so the LED
                // stays on until Stop. Otherwise the timer is armed before the LED is switched on,
                // and Timeout later calls Stop under the same lock.
                if (timeout != int.MaxValue)
                {
                    lock (SynchRoot)
                    {
                        myTimer.Change(timeout, System.Threading.Timeout.Infinite);
                    }
                }
                Leds.SetLedStatus(cfg);
            }
        }
        public void Timeout(object o)
        {
            lock (SynchRoot)
            {
                Stop();
            }
        }
    }
}
