/*
 * Turns system power state messages into PowerOn and PowerOff events. The constructor creates a
 * read-access message queue, starts a background thread that blocks on it, and asks the system to
 * post power state notifications into it. Dispose undoes these steps in reverse order. Both events
 * are raised on that background thread, not on a UI thread.
 */
using System.Threading;
using BelteNo;
using BelteNo.Win32API;

public class PowerNotifications
{

    #region Events
    public event System.EventHandler PowerOn;
    public event System.EventHandler PowerOff;

    #endregion

    #region initialisation
    private Thread m_th;
    private System.IntPtr hQueue;
    private System.IntPtr hNotify;



    public PowerNotifications()
    {
        m_th = new Thread(WaitThreadProc);
        m_th.IsBackground = true;
        MSGQUEUEOPTIONS mq = new MSGQUEUEOPTIONS();
        mq.bReadAccess = 1;
        hQueue = Win32.CreateMsgQueue("PowerEventWaitQueue", mq);

        // hQueue is assigned before the thread starts, so the thread always waits on the created
        // queue handle.
        m_th.Start();
        hNotify = Win32.RequestPowerNotifications(hQueue, PowerEventType.SystemPowerState);
    }

    /// <summary>
    /// Aborts the wait thread, stops the notifications and closes the queue. WaitThreadProc catches
    /// the abort so it ends quietly. Any other error here is swallowed.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (m_th != null)
            {
                // Each field is cleared or zeroed after its release, so calling Dispose again does
                // nothing further.
                m_th.Abort();
                m_th = null;
            }
            if (hNotify != System.IntPtr.Zero)
            {
                Win32.StopPowerNotifications(hNotify);
                hNotify = System.IntPtr.Zero;
            }
            if (hQueue != System.IntPtr.Zero)
            {
                Win32.CloseHandle(hQueue);
                hQueue = System.IntPtr.Zero;
            }
        }
        catch
        {
        }
    }

    #endregion

    private void WaitThreadProc()
    {
        try
        {
            while (true)
            {
                // The infinite timeout blocks until a message is queued; a return value of 0 means
                // the queue was signalled.
                if (Win32.WaitForSingleObject(hQueue, uint.MaxValue) == 0)
                {
                    BelteNo.Win32API.POWER_BROADCAST pb =
                        new POWER_BROADCAST(1024);
                    int nItems, dwFlags;
                    Win32.ReadMsgQueue(hQueue, pb.Data, pb.Data.Length, out nItems, 0,
                                       out dwFlags);
                    // Only messages with the Set bits are acted on. Among those, the On flag
                    // raises PowerOn and any other flags raise PowerOff.
                    if ((pb.Message & PowerState.Set) == PowerState.Set)
                    {
                        if ((pb.Flags & PowerState.On) == PowerState.On)
                        {
                            if (PowerOn != null)
                                PowerOn(this, new System.EventArgs());
                        }
                        else
                        {
                            if (PowerOff != null)
                                PowerOff(this, new System.EventArgs());
                        }
                    }
                }
            }
        }
        catch (ThreadAbortException)
        {
        }
    }
}
