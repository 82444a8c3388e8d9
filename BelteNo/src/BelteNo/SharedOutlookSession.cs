/*
 * Shares one lazily created OutlookSession through a lock-guarded reference count; pair every
 * Reference with one Release, and the last Release disposes it.
 */
using Microsoft.WindowsMobile.PocketOutlook;

namespace BelteNo
{
    public class SharedOutlookSession
    {

        private static OutlookSession s = null;
        private static object SynchRoot= new object();
        private static int refs=0;

        public static OutlookSession Reference()
        {
            lock (SynchRoot)
            {
                if(s==null)
                    s = new OutlookSession();
                refs++;
            }
            return s;
        }

        public static void Release()
        {
            lock(SynchRoot)
            {
                  // An unmatched Release returns early, keeping the count from going negative.
                  if(refs==0)
                    return;
                refs--;
                if(refs==0)
                {
                    s.Dispose();
                    s = null;
                }
            }
        }

        
    }
}
