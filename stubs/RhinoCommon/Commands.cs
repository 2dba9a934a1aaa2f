// Stands in for Rhino: plug-ins, commands and command-line input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.Geometry;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        private string _settingsFile;

        public PersistentSettings Settings { get; } = new PersistentSettings();

        public virtual PlugInLoadTime LoadTime
        {
            get { return PlugInLoadTime.WhenNeeded; }
        }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage)
        {
            return LoadReturnCode.Success;
        }

        protected virtual void OnShutdown()
        {
        }

        /// <summary>
        /// Rhino loading the plug-in: its settings are read from the file before OnLoad sees them.
        /// </summary>
        public LoadReturnCode Load(string settingsFile)
        {
            _settingsFile = settingsFile;
            Settings.Read(settingsFile);
            string error = null;
            // The error message that OnLoad sets is dropped here, while Rhino shows it when OnLoad
            // returns ErrorShowDialog.
            return OnLoad(ref error);
        }

        /// <summary>
        /// Rhino closing: the settings are written back after OnShutdown, so they last to the next run.
        /// </summary>
        public void Shutdown()
        {
            OnShutdown();
            Settings.Write(_settingsFile);
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string englishName) { CommandEnglishName = englishName; }

        public string CommandEnglishName { get; }
    }

    public abstract class Command
    {
        private static readonly Dictionary<string, Command> Registered = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This stub raises only BeginCommand; RhinoCommon also has EndCommand, which is raised
        /// after a command finishes.
        /// </summary>
        public static event EventHandler<CommandEventArgs> BeginCommand;

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>
        /// Rhino knows a plug-in's commands once it has loaded it; the host registers them here.
        /// </summary>
        public static void Register(Command command)
        {
            Registered[command.EnglishName] = command;
        }

        internal static Result Run(string name)
        {
            if (!Registered.TryGetValue(name, out Command command))
            {
                RhinoApp.WriteLine("Unknown command: " + name);
                // An unknown name gives Failure in this stub, while RhinoCommon's Result also has
                // UnknownCommand, which this enum lacks.
                return Result.Failure;
            }
            BeginCommand?.Invoke(command, new CommandEventArgs(command.EnglishName));
            return command.RunCommand(RhinoDoc.ActiveDoc, RunMode.Interactive);
        }
    }
}

namespace Rhino.Input
{
    /// <summary>
    /// RhinoCommon's GetResult has many more values, such as Point, Number and String; this stub
    /// keeps only four.
    /// </summary>
    public enum GetResult { NoResult, Cancel, Nothing, Option }

    public static class RhinoGet
    {
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            RhinoApp.WriteLine(prompt);
            string entry = RhinoApp.NextEntry();
            if (entry == null || entry.Equals("Escape", StringComparison.OrdinalIgnoreCase))
            {
                return Result.Cancel;
            }
            if (entry.Length == 0)
            {
                return Result.Nothing;
            }
            outputString = entry;
            return Result.Success;
        }

        /// <summary>
        /// A point is typed as x,y,z.
        /// </summary>
        public static Result GetPoint(string prompt, bool acceptNothing, out Point3d point)
        {
            point = new Point3d();
            string text = null;
            Result result = GetString(prompt, acceptNothing, ref text);
            if (result != Result.Success)
            {
                return result;
            }
            // This stub requires exactly three coordinates, while Rhino also accepts x,y and takes
            // z from the construction plane.
            double[] xyz = text.Split(',').Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN).ToArray();
            if (xyz.Length != 3 || xyz.Any(double.IsNaN))
            {
                RhinoApp.WriteLine("Point expected as x,y,z: " + text);
                return Result.Failure;
            }
            point = new Point3d(xyz[0], xyz[1], xyz[2]);
            return Result.Success;
        }
    }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        private readonly string _off, _on;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            _off = offValue;
            _on = onValue;
        }

        public bool CurrentValue { get; set; }

        public override string ToString() { return CurrentValue ? _on : _off; }
    }

    public class OptionDouble
    {
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
        {
            CurrentValue = initialValue;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public double CurrentValue { get; set; }
        public double LowerLimit { get; }
        public double UpperLimit { get; }

        public override string ToString() { return CurrentValue.ToString(CultureInfo.InvariantCulture); }
    }

    public class OptionInteger
    {
        public OptionInteger(int initialValue, int lowerLimit, int upperLimit)
        {
            CurrentValue = initialValue;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public int CurrentValue { get; set; }
        public int LowerLimit { get; }
        public int UpperLimit { get; }

        public override string ToString() { return CurrentValue.ToString(CultureInfo.InvariantCulture); }
    }

    public class GetOption
    {
        private readonly List<KeyValuePair<string, object>> _options = new List<KeyValuePair<string, object>>();
        private string _prompt = "";
        private bool _acceptNothing;
        private int _picked;

        public void SetCommandPrompt(string prompt) { _prompt = prompt; }

        public void AcceptNothing(bool enable) { _acceptNothing = enable; }

        public void ClearCommandOptions() { _options.Clear(); }

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) { return Add(englishName, toggleValue); }

        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) { return Add(englishName, numberValue); }

        public int AddOptionInteger(string englishName, ref OptionInteger intValue) { return Add(englishName, intValue); }

        public int AddOption(string englishName) { return Add(englishName, null); }

        /// <summary>
        /// The index that the picked option's Add call returned; like Rhino's, they count from 1.
        /// </summary>
        public int OptionIndex() { return _picked; }

        private int Add(string name, object option)
        {
            _options.Add(new KeyValuePair<string, object>(name, option));
            return _options.Count;
        }

        /// <summary>
        /// Prompts until an entry is taken: Enter, an option, or Escape. A picked toggle flips, a
        /// number option takes the entry after its name.
        /// </summary>
        public GetResult Get()
        {
            while (true)
            {
                RhinoApp.WriteLine(_prompt + " ( " + string.Join("  ", _options.Select(o => o.Value == null ? o.Key : o.Key + "=" + o.Value)) + " )");
                string entry = RhinoApp.NextEntry();
                if (entry == null || entry.Equals("Escape", StringComparison.OrdinalIgnoreCase))
                {
                    return GetResult.Cancel;
                }
                if (entry.Length == 0)
                {
                    if (_acceptNothing) return GetResult.Nothing;
                    continue;
                }
                int index = _options.FindIndex(o => o.Key.Equals(entry, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    RhinoApp.WriteLine("Unknown command option: " + entry);
                    continue;
                }
                object option = _options[index].Value;
                if (option is OptionToggle toggle)
                {
                    toggle.CurrentValue = !toggle.CurrentValue;
                }
                else if (option != null && !TakeNumber(_options[index].Key, option))
                {
                    continue;
                }
                _picked = index + 1;
                return GetResult.Option;
            }
        }

        /// <summary>
        /// A number outside the option's limits, or no number, is refused and the old value kept.
        /// </summary>
        private static bool TakeNumber(string name, object option)
        {
            string entry = RhinoApp.NextEntry();
            bool isNumber = double.TryParse(entry, NumberStyles.Float, CultureInfo.InvariantCulture, out double value);
            if (option is OptionDouble number)
            {
                if (isNumber && value >= number.LowerLimit && value <= number.UpperLimit)
                {
                    number.CurrentValue = value;
                    return true;
                }
                RhinoApp.WriteLine(name + " must be a number from " + number.LowerLimit.ToString(CultureInfo.InvariantCulture) + " to " + number.UpperLimit.ToString(CultureInfo.InvariantCulture) + ": " + entry);
                return false;
            }
            var integer = (OptionInteger)option;
            if (isNumber && value == Math.Floor(value) && value >= integer.LowerLimit && value <= integer.UpperLimit)
            {
                integer.CurrentValue = (int)value;
                return true;
            }
            RhinoApp.WriteLine(name + " must be a whole number from " + integer.LowerLimit + " to " + integer.UpperLimit + ": " + entry);
            return false;
        }
    }
}
