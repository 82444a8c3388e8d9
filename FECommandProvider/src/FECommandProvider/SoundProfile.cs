/*
 * Reads and sets the sound type of the default notification event through the Win32 sound calls,
 * using a SoundFileInfo whose only field set here is its type.
 */
using BelteNo;
using BelteNo.Win32API;

namespace FECommandProvider
{
    public class SoundProfile
    {
        public static void SetProfile(SoundType t)
        {
            SoundFileInfo fi = new SoundFileInfo();
            fi.sstType = t;
            Win32.SndSetSound(SoundEvent.DefaultNotification, fi, true);
        }
        public static SoundType GetProfile()
        {
            SoundFileInfo fi = new SoundFileInfo();
            Win32.SndGetSound(SoundEvent.DefaultNotification, fi);
            return fi.sstType;
        }
    }
}
