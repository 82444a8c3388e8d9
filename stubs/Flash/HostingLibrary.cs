// Stand-in for the Flash player. DECLARATIONS ONLY for now.
using System;
using System.Windows.Forms;

namespace HostingLibrary
{
    public class FSCommandEventArgs : EventArgs
    {
        public string command;
        public string args;

        public FSCommandEventArgs(string command, string args)
        {
            this.command = command;
            this.args = args;
        }
    }

    public delegate void FSCommandEventHandler(object sender, FSCommandEventArgs e);

    public interface IFlashControl
    {
        event FSCommandEventHandler FSCommand;
        string Quality { get; set; }
        void SetVariable(string name, string value);
        string GetVariable(string name);
        string CallFunction(string name, string args);
        void LoadMovie(string url);
        Control GetControl();
        void Dispose();
    }

    public class FlashInstanceCreator
    {
        public static IFlashControl CreatePlayer(bool useFlash7, Control parent, bool useFormThread)
        {
            throw new NotImplementedException();
        }
    }
}
