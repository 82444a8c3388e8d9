// Stand-in for the generated ActiveX wrapper of the Flash control (AxIEActiveXLib.AxShockwaveFlash)
// and the control's event interface (IEActiveXLib._IShockwaveFlashEvents), with the members that
// AxShockwaveFlashEventMulticaster calls. It is compiled into AxIEActiveXLib.dll because it takes
// that assembly's event-args types. Mono has no ActiveX, so nothing constructs the multicaster here.
using System;
using HostingLibrary;

namespace IEActiveXLib
{
    public interface _IShockwaveFlashEvents
    {
        void OnReadyStateChange(int newState);
        void OnProgress(int percentDone);
        void FSCommand(string command, string args);
    }
}

namespace AxIEActiveXLib
{
    public delegate void OnProgressEventHandler(object sender, OnProgressEventArgs e);
    public delegate void OnReadyStateChangeEventHandler(object sender, OnReadyStateChangeEventArgs e);
    public delegate void FlashCallEventHandler(object sender, FlashCallEventArgs e);

    public class AxShockwaveFlash : System.Windows.Forms.Control
    {
        /// <summary>The ActiveX control object whose events the multicaster connects to.</summary>
        public object ocx;

        public event OnProgressEventHandler OnProgress;
        public event FSCommandEventHandler FSCommand;
        public event OnReadyStateChangeEventHandler OnReadyStateChange;
        public event FlashCallEventHandler FlashCall;

        internal void RaiseOnOnProgress(object sender, OnProgressEventArgs e)
        {
            if (OnProgress != null)
                OnProgress(sender, e);
        }

        internal void RaiseOnFSCommand(object sender, FSCommandEventArgs e)
        {
            if (FSCommand != null)
                FSCommand(sender, e);
        }

        internal void RaiseOnOnReadyStateChange(object sender, OnReadyStateChangeEventArgs e)
        {
            if (OnReadyStateChange != null)
                OnReadyStateChange(sender, e);
        }

        internal void RaiseOnFlashCall(object sender, FlashCallEventArgs e)
        {
            if (FlashCall != null)
                FlashCall(sender, e);
        }
    }
}
