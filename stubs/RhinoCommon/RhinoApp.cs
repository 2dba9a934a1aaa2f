// Stands in for Rhino: its application object, with the command line read from a TextReader and
// the UI loop that runs timers, queued calls and idle, and the plug-in settings store.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Rhino.Commands;
using Rhino.UI;

namespace Rhino
{
    public delegate void KeyboardHookEvent(int key);

    public static class RhinoApp
    {
        private static readonly ConcurrentQueue<Action> Queued = new ConcurrentQueue<Action>();
        private static readonly Queue<string> Entries = new Queue<string>();
        private static BlockingCollection<string> _lines;

        public static event EventHandler Idle;
        public static event KeyboardHookEvent KeyboardEvent;

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public static void WriteLine(string format, object arg0)
        {
            Console.WriteLine(format, arg0);
        }

        /// <summary>
        /// Calls from other threads wait for the UI loop, so plug-in code only ever runs on it.
        /// </summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            Queued.Enqueue(() => method.DynamicInvoke(args));
        }

        /// <summary>
        /// One pass of the UI loop: queued calls, then due timers, and Idle when neither had work.
        /// </summary>
        public static void Wait()
        {
            bool busy = false;
            while (Queued.TryDequeue(out Action call))
            {
                call();
                busy = true;
            }
            foreach (UITimerHandler timer in UITimerHandler.Started.ToArray())
            {
                busy |= timer.ElapseIfDue();
            }
            if (!busy)
            {
                Idle?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Typed lines are read on a thread of their own, so the UI loop goes on while the user types.
        /// </summary>
        public static void SetCommandLine(TextReader input)
        {
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            _lines = lines;
        }

        /// <summary>
        /// The next typed line, with a KeyboardEvent for each of its keys and Enter; the UI loop runs
        /// until it comes. Null at the end of input, or when there is no command line.
        /// </summary>
        public static string GetLine()
        {
            while (_lines != null)
            {
                Wait();
                if (_lines.TryTake(out string line, 5))
                {
                    foreach (char key in line + "\r")
                    {
                        KeyboardEvent?.Invoke(key);
                    }
                    return line;
                }
                if (_lines.IsCompleted)
                {
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// Words are entries, as a space is Enter on Rhino's command line: the rest of a line answers
        /// the prompts that follow. An empty line is Enter itself.
        /// </summary>
        internal static string NextEntry()
        {
            if (Entries.Count == 0)
            {
                string line = GetLine();
                if (line == null)
                {
                    return null;
                }
                foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    Entries.Enqueue(word);
                }
                if (Entries.Count == 0)
                {
                    return "";
                }
            }
            return Entries.Dequeue();
        }

        /// <summary>
        /// Runs a command line as if typed but without keys: the first word names the command, the
        /// rest answer its prompts. True when the command succeeded.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo)
            {
                WriteLine("Command: " + script);
            }
            Entries.Clear();
            foreach (string word in script.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                Entries.Enqueue(word);
            }
            bool done = Entries.Count > 0 && Command.Run(Entries.Dequeue()) == Result.Success;
            Entries.Clear();
            return done;
        }
    }

    /// <summary>
    /// A plug-in's settings by key, kept in a file of key=value lines between runs.
    /// </summary>
    public class PersistentSettings
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public bool GetBool(string key, bool defaultValue)
        {
            return bool.TryParse(Get(key), out bool value) ? value : defaultValue;
        }

        public double GetDouble(string key, double defaultValue)
        {
            return double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : defaultValue;
        }

        public int GetInteger(string key, int defaultValue)
        {
            return int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        }

        public void SetBool(string key, bool value)
        {
            _values[key] = value.ToString();
        }

        public void SetDouble(string key, double value)
        {
            _values[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        public void SetInteger(string key, int value)
        {
            _values[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        private string Get(string key)
        {
            return _values.TryGetValue(key, out string value) ? value : null;
        }

        internal void Read(string file)
        {
            if (!File.Exists(file))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    _values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        internal void Write(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.WriteAllLines(file, _values.Select(kv => kv.Key + "=" + kv.Value));
        }
    }
}
