// Stand-in for the generated ActiveX wrapper of the Flash control and its event interface.
// DECLARATIONS ONLY for now.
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
    public class AxShockwaveFlash : System.Windows.Forms.Control
    {
        public object ocx;
        public event EventHandler<FSCommandEventArgs> FSCommand;
        internal void RaiseOnOnProgress(object sender, OnProgressEventArgs e) { }
        internal void RaiseOnFSCommand(object sender, FSCommandEventArgs e) { }
        internal void RaiseOnOnReadyStateChange(object sender, OnReadyStateChangeEventArgs e) { }
        internal void RaiseOnFlashCall(object sender, FlashCallEventArgs e) { }
    }
}
