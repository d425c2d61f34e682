// Stand-in for RhinoCommon's commands, plug-ins and command-line input (Rhino.Commands,
// Rhino.PlugIns, Rhino.Input): the getters print their prompt and read the typed answer
// through the host. Written from the plug-in's calls.
using System.Globalization;
using Rhino.Commands;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino
{
    // The plug-in's settings, kept in memory for the session.
    public class PersistentSettings
    {
        private readonly Dictionary<string, double> m_doubles = new Dictionary<string, double>();

        public double GetDouble(string key, double defaultValue) => m_doubles.TryGetValue(key, out double value) ? value : defaultValue;

        public void SetDouble(string key, double value) => m_doubles[key] = value;
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure
    }

    public enum RunMode
    {
        Interactive,
        Scripted
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected virtual string CommandContextHelpUrl => "";

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        protected virtual void OnHelp() => RhinoApp.WriteLine(CommandContextHelpUrl);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
        internal void Help() => OnHelp();
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime
    {
        AtStartup,
        WhenNeeded
    }

    public enum LoadReturnCode
    {
        Success
    }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        public PersistentSettings Settings { get; } = new PersistentSettings();

        // A folder of the plug-in's own under the user's application data, which, as in Rhino,
        // always exists.
        public string SettingsDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "Rhino", "Plug-ins", GetType().Assembly.GetName().Name, "settings");

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;
        protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
        protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
        internal bool CallWriteDocument(FileWriteOptions options) => ShouldCallWriteDocument(options);
        internal void Write(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) => WriteDocument(doc, archive, options);
        internal void Read(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) => ReadDocument(doc, archive, options);
    }
}

namespace Rhino.Input
{
    public enum GetResult
    {
        Cancel,
        Nothing,
        Option,
        Number,
        Point,
        String
    }
}

namespace Rhino.Input.Custom
{
    using Rhino.Input;

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        public bool CurrentValue { get; set; }
        internal string OffValue { get; }
        internal string OnValue { get; }
    }

    public class OptionInteger
    {
        public OptionInteger(int initialValue, int lowerLimit, int upperLimit)
        {
            CurrentValue = initialValue;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public int CurrentValue { get; internal set; }
        internal int LowerLimit { get; }
        internal int UpperLimit { get; }
    }

    public class OptionDouble
    {
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
        {
            CurrentValue = initialValue;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public double CurrentValue { get; internal set; }
        internal double LowerLimit { get; }
        internal double UpperLimit { get; }
    }

    public class OptionColor
    {
        public OptionColor(System.Drawing.Color initialValue) { CurrentValue = initialValue; }

        public System.Drawing.Color CurrentValue { get; internal set; }
    }

    // Prints the prompt with its default and options, then reads typed lines until one answers:
    // an empty line (Nothing where accepted, else the default), an option's name, or whatever the
    // getter reads (Answer). Esc or the end of input cancels.
    public class GetBaseClass
    {
        private readonly List<(string Name, object Value)> m_options = new List<(string, object)>();
        private string m_prompt = "";
        private bool m_acceptNothing;
        private int m_optionIndex;
        private Result m_commandResult = Result.Success;
        private protected string m_default;
        private protected string m_string;
        private protected double m_number;
        private protected Point3d m_point = Point3d.Unset;

        public void SetCommandPrompt(string prompt) => m_prompt = prompt;
        public void AcceptNothing(bool enable) => m_acceptNothing = enable;
        public void ClearCommandOptions() => m_options.Clear();

        public int AddOption(string englishOption) => AddOption(englishOption, null);
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => AddOption(englishName, toggleValue);
        public int AddOptionInteger(string englishName, ref OptionInteger intValue) => AddOption(englishName, intValue);
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => AddOption(englishName, numberValue);
        public int AddOptionColor(string englishName, ref OptionColor colorValue) => AddOption(englishName, colorValue);

        // Options are numbered from 1, as Rhino numbers them.
        private int AddOption(string name, object value)
        {
            m_options.Add((name, value));
            return m_options.Count;
        }

        public int OptionIndex() => m_optionIndex;
        public string StringResult() => m_string;
        public double Number() => m_number;
        public Point3d Point() => m_point;
        public Result CommandResult() => m_commandResult;

        // The getter's reading of a typed line, or null when it isn't an answer (it says why).
        private protected virtual GetResult? Answer(string line) => null;

        private protected GetResult Ask()
        {
            while (true)
            {
                string line = StandInHost.Ask(PromptText())?.Trim();
                if (line == null)
                {
                    m_commandResult = Result.Cancel;
                    return GetResult.Cancel;
                }
                m_commandResult = Result.Success;
                if (line.Length == 0 && m_acceptNothing)
                    return GetResult.Nothing;
                if (line.Length == 0 && m_default == null)
                {
                    m_commandResult = Result.Cancel;
                    return GetResult.Cancel;
                }
                int index = m_options.FindIndex(o => string.Equals(o.Name, line, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    if (!SetOptionValue(m_options[index]))
                        continue;
                    m_optionIndex = index + 1;
                    return GetResult.Option;
                }
                GetResult? result = Answer(line.Length == 0 ? m_default : line);
                if (result != null)
                    return result.Value;
            }
        }

        private string PromptText()
        {
            string text = m_prompt;
            if (m_default != null)
                text += " <" + m_default + ">";
            if (m_options.Count > 0)
                text += " ( " + string.Join("  ", m_options.Select(o => o.Name + ValueText(o.Value))) + " )";
            return text + ":";
        }

        private static string ValueText(object value) => value switch
        {
            OptionToggle t => "=" + (t.CurrentValue ? t.OnValue : t.OffValue),
            OptionInteger i => "=" + i.CurrentValue,
            OptionDouble d => "=" + RhinoMath.Format(d.CurrentValue),
            OptionColor c => "=" + DisplayPipeline.Format(c.CurrentValue),
            _ => ""
        };

        // A toggle flips; a number or colour option asks for its value on the next line.
        private static bool SetOptionValue((string Name, object Value) option)
        {
            if (option.Value is OptionToggle toggle)
            {
                toggle.CurrentValue = !toggle.CurrentValue;
                return true;
            }
            if (option.Value == null)
                return true;
            string prompt = option.Name + " <" + ValueText(option.Value).Substring(1) + ">:";
            while (true)
            {
                string line = StandInHost.Ask(prompt)?.Trim();
                if (line == null)
                    return false;
                if (line.Length == 0)
                    return true;
                switch (option.Value)
                {
                    case OptionInteger i when int.TryParse(line, out int n) && n >= i.LowerLimit && n <= i.UpperLimit:
                        i.CurrentValue = n;
                        return true;
                    case OptionDouble d when TryParseNumber(line, out double x) && x >= d.LowerLimit && x <= d.UpperLimit:
                        d.CurrentValue = x;
                        return true;
                    case OptionColor c when TryParseColor(line, out System.Drawing.Color color):
                        c.CurrentValue = color;
                        return true;
                }
                RhinoApp.WriteLine("Not a valid value for " + option.Name + ".");
            }
        }

        internal static bool TryParseNumber(string text, out double value) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        // r,g,b or r,g,b,a, each 0 to 255.
        internal static bool TryParseColor(string text, out System.Drawing.Color color)
        {
            color = System.Drawing.Color.Empty;
            int[] parts = text.Split(',').Select(p => int.TryParse(p.Trim(), out int n) && n >= 0 && n <= 255 ? n : -1).ToArray();
            if ((parts.Length != 3 && parts.Length != 4) || parts.Contains(-1))
                return false;
            color = System.Drawing.Color.FromArgb(parts.Length == 4 ? parts[3] : 255, parts[0], parts[1], parts[2]);
            return true;
        }
    }

    public class GetNumber : GetBaseClass
    {
        private double m_lower = double.NegativeInfinity, m_upper = double.PositiveInfinity;
        private bool m_strictLower, m_strictUpper;

        public void SetDefaultNumber(double defaultNumber)
        {
            m_number = defaultNumber;
            m_default = RhinoMath.Format(defaultNumber);
        }

        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan)
        {
            m_lower = lowerLimit;
            m_strictLower = strictlyGreaterThan;
        }

        public void SetUpperLimit(double upperLimit, bool strictlyLessThan)
        {
            m_upper = upperLimit;
            m_strictUpper = strictlyLessThan;
        }

        public GetResult Get() => Ask();

        private protected override GetResult? Answer(string line)
        {
            // The default itself is taken at full precision, not as its printed text.
            double value = m_number;
            if (line != m_default && !TryParseNumber(line, out value))
            {
                RhinoApp.WriteLine("Type a number.");
                return null;
            }
            if (value < m_lower || (m_strictLower && value == m_lower))
            {
                RhinoApp.WriteLine("The number must be " + (m_strictLower ? "greater than " : "at least ") + RhinoMath.Format(m_lower) + ".");
                return null;
            }
            if (value > m_upper || (m_strictUpper && value == m_upper))
            {
                RhinoApp.WriteLine("The number must be " + (m_strictUpper ? "less than " : "at most ") + RhinoMath.Format(m_upper) + ".");
                return null;
            }
            m_number = value;
            return GetResult.Number;
        }
    }

    public class GetString : GetBaseClass
    {
        public void SetDefaultString(string defaultValue) => m_default = defaultValue;

        public GetResult Get() => Ask();

        private protected override GetResult? Answer(string line)
        {
            m_string = line;
            return GetResult.String;
        }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Ask();

        private protected override GetResult? Answer(string line)
        {
            RhinoApp.WriteLine("Choose one of the options.");
            return null;
        }
    }

    public class GetPointDrawEventArgs : EventArgs
    {
        internal GetPointDrawEventArgs(DisplayPipeline display, Point3d currentPoint)
        {
            Display = display;
            CurrentPoint = currentPoint;
        }

        public DisplayPipeline Display { get; }
        public Point3d CurrentPoint { get; }
    }

    // A point is typed as x,y,z (or x,y on the CPlane). The point is drawn at once, as if the
    // mouse had moved there, and what that draws is printed.
    public class GetPoint : GetBaseClass
    {
        private Point3d? m_lineFrom;

        /// <summary>
        /// Empty here: the base point is ignored. In RhinoCommon, SetBasePoint sets the point that
        /// ortho and the distance display work from.
        /// </summary>
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }

        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) => m_lineFrom = startPoint;

        public GetResult Get() => Ask();

        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            // Here the base method draws the DrawLineFromPoint line itself, and no DynamicDraw
            // event exists. In RhinoCommon, the base raises DynamicDraw and Rhino draws that line
            // apart from this method.
            if (m_lineFrom != null)
                e.Display.DrawLine(m_lineFrom.Value, e.CurrentPoint, System.Drawing.Color.Black, 1);
        }

        private protected override GetResult? Answer(string line)
        {
            double[] xyz = line.Split(',').Select(p => TryParseNumber(p.Trim(), out double v) ? v : double.NaN).ToArray();
            if ((xyz.Length != 2 && xyz.Length != 3) || xyz.Any(double.IsNaN))
            {
                RhinoApp.WriteLine("Type a point as x,y,z.");
                return null;
            }
            // The typed numbers are used as world coordinates, and z is 0 when only two are given.
            // Rhino reads typed coordinates on the active construction plane.
            m_point = new Point3d(xyz[0], xyz[1], xyz.Length == 3 ? xyz[2] : 0);
            var display = new DisplayPipeline();
            OnDynamicDraw(new GetPointDrawEventArgs(display, m_point));
            foreach (string call in display.Calls)
                RhinoApp.WriteLine("  " + call);
            return GetResult.Point;
        }
    }
}
