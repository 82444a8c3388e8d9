// Stand-in for the Flash player that the widget surface and the settings screen host.
// CreatePlayer returns a control that lists in Calls, and prints on stdout one line each, every
// call the program makes on the player: LoadMovie, SetVariable, CallFunction, a change of Quality.
// GetVariable answers the movie's variable: the last value set, by the program or by the movie.
//
// The movie: LoadMovie("file://PATH") plays the file at PATH (a device path; backslashes become
// slashes) as a script, line by line, on the UI thread once the call has returned:
//   COMMAND ARGS    raised as FSCommand(COMMAND, ARGS), split at the first space, as the real
//                   movie calls its host (ARGS may be empty)
//   $NAME VALUE     sets the movie's own variable NAME to VALUE (VALUE may be empty)
//   ON EVENT COMMAND ARGS
//                   from then on, when the program calls RaiseEvent for EVENT (its arguments up
//                   to the first tab), COMMAND ARGS is raised as an FSCommand on the UI thread
//                   once that call has returned; a new LoadMovie forgets these handlers
//   # text          a comment; blank lines are skipped too
using System;
using System.Collections.Generic;
using System.IO;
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
            return new FlashPlayer();
        }
    }

    public class FlashPlayer : Control, IFlashControl
    {
        /// <summary>Every call the program made on the player, in order, as printed.</summary>
        public readonly List<string> Calls = new List<string>();

        Dictionary<string, string> variables = new Dictionary<string, string>();
        string quality = "high";
        Queue<string> script = new Queue<string>();
        Dictionary<string, string> handlers = new Dictionary<string, string>();

        public event FSCommandEventHandler FSCommand;

        void Record(string call)
        {
            lock (Calls)
            {
                Calls.Add(call);
            }
            Console.WriteLine("FLASH " + call);
        }

        public string Quality
        {
            get { return quality; }
            set
            {
                if (value != quality)
                    Record("Quality " + value);
                quality = value;
            }
        }

        public void SetVariable(string name, string value)
        {
            Record("SetVariable " + name + " = " + value);
            lock (variables)
            {
                variables[name] = value;
            }
        }

        public string GetVariable(string name)
        {
            lock (variables)
            {
                string value;
                return variables.TryGetValue(name, out value) ? value : null;
            }
        }

        public string CallFunction(string name, string args)
        {
            Record("CallFunction " + name + "(" + args + ")");
            string handler = null;
            lock (handlers)
            {
                if (name == "RaiseEvent")
                    handlers.TryGetValue(args.Split('\t')[0], out handler);
            }
            if (handler != null && IsHandleCreated)
                BeginInvoke(new MethodInvoker(delegate { Command(handler); }));
            return "";
        }

        public void LoadMovie(string url)
        {
            Record("LoadMovie " + url);
            string path = url.StartsWith("file://") ? url.Substring(7) : url;
            path = path.Replace('\\', '/');
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("FLASH cannot play " + path + ": " + e.Message);
                return;
            }
            lock (handlers)
            {
                handlers.Clear();
            }
            lock (script)
            {
                script.Clear();
                foreach (string line in lines)
                    script.Enqueue(line);
            }
            if (IsHandleCreated)
                BeginInvoke(new MethodInvoker(PlayNext));
            else
                HandleCreated += PlayOnHandle;
        }

        void PlayOnHandle(object sender, EventArgs e)
        {
            HandleCreated -= PlayOnHandle;
            BeginInvoke(new MethodInvoker(PlayNext));
        }

        /// <summary>Plays one line, then lets the UI run before the next.</summary>
        void PlayNext()
        {
            string line;
            lock (script)
            {
                if (script.Count == 0)
                    return;
                line = script.Dequeue().Trim();
            }
            if (line.StartsWith("$"))
            {
                int space = line.IndexOf(' ');
                string name = space < 0 ? line.Substring(1) : line.Substring(1, space - 1);
                lock (variables)
                {
                    variables[name] = space < 0 ? "" : line.Substring(space + 1);
                }
            }
            else if (line.StartsWith("ON "))
            {
                string[] on = line.Split(new char[] { ' ' }, 3);
                lock (handlers)
                {
                    if (on.Length == 3)
                        handlers[on[1]] = on[2];
                }
            }
            else if (line != "" && !line.StartsWith("#"))
                Command(line);
            if (!IsDisposed)
                BeginInvoke(new MethodInvoker(PlayNext));
        }

        /// <summary>Raises "COMMAND ARGS" as an FSCommand, split at the first space.</summary>
        void Command(string line)
        {
            int space = line.IndexOf(' ');
            FSCommandEventHandler h = FSCommand;
            if (h != null)
                h(this, new FSCommandEventArgs(space < 0 ? line : line.Substring(0, space), space < 0 ? "" : line.Substring(space + 1)));
        }

        public Control GetControl()
        {
            return this;
        }
    }
}
