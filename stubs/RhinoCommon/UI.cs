// Stand-in for RhinoCommon's application and UI services (RhinoApp, Rhino.UI, Rhino.Runtime,
// Rhino.ApplicationSettings): output goes to the host, dialogs ask on its command line, and the
// host supplies what only it can do (StandInHost). Written from the plug-in's calls.
using System.Drawing;
using Rhino.Display;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;

        public static void WriteLine(string message) => StandInHost.Output.WriteLine(message);
        public static void WriteLine(string format, object arg0) => WriteLine(string.Format(format, arg0));
        public static void WriteLine(string format, object arg0, object arg1) => WriteLine(string.Format(format, arg0, arg1));
        public static void WriteLine(string format, object arg0, object arg1, object arg2) => WriteLine(string.Format(format, arg0, arg1, arg2));

        // Runs a command line through the host's command runner.
        public static bool RunScript(string script, bool echo) => StandInHost.RunScript(script, echo);

        // True when anyone was listening.
        internal static bool RaiseIdle()
        {
            EventHandler idle = Idle;
            idle?.Invoke(null, EventArgs.Empty);
            return idle != null;
        }
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        public static bool RunningOnOSX => false;
    }

    // What the host program supplies: where text goes, how a typed answer is read, how a
    // command line runs and how a modal window is shown.
    internal static class StandInHost
    {
        internal static TextWriter Output = Console.Out;

        // Prints the prompt and returns the typed answer, or null for Esc or the end of input.
        internal static Func<string, string> Ask = prompt =>
        {
            Output.WriteLine(prompt);
            return Console.ReadLine();
        };

        internal static Func<string, bool, bool> RunScript = (script, echo) => false;

        // Shows the window and returns once it is closed.
        internal static Action<Eto.Forms.Window> ShowModal = window => { };
    }
}

namespace Rhino.ApplicationSettings
{
    public static class ModelAidSettings
    {
        public static bool Osnap { get; set; }
        public static bool ProjectSnapToCPlane { get; set; }
    }
}

namespace Rhino.UI
{
    public enum PanelType
    {
        PerDoc
    }

    public enum ShowPanelReason
    {
        Show
    }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    // Registered panels, and the one instance of each that is open for a document.
    public static class Panels
    {
        private static readonly Dictionary<Guid, (Type Type, string Caption)> s_registered = new Dictionary<Guid, (Type, string)>();
        private static readonly Dictionary<(Guid, uint), object> s_open = new Dictionary<(Guid, uint), object>();

        public static void RegisterPanel(PlugIn plugIn, Type type, string caption, Icon icon, PanelType panelType) =>
            s_registered[type.GUID] = (type, caption);

        public static void OpenPanel(Guid panelId)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null || !s_registered.TryGetValue(panelId, out var registered))
                return;
            if (!s_open.TryGetValue((panelId, doc.RuntimeSerialNumber), out object panel))
                s_open[(panelId, doc.RuntimeSerialNumber)] = panel = Activator.CreateInstance(registered.Type, doc.RuntimeSerialNumber);
            (panel as IPanel)?.PanelShown(doc.RuntimeSerialNumber, ShowPanelReason.Show);
        }

        public static T GetPanel<T>(RhinoDoc rhinoDoc) where T : class =>
            rhinoDoc != null && s_open.TryGetValue((typeof(T).GUID, rhinoDoc.RuntimeSerialNumber), out object panel) ? panel as T : null;

        // The panel open for the document, with its caption.
        internal static (Eto.Forms.Control Panel, string Caption) OpenFor(RhinoDoc doc)
        {
            foreach (var ((id, serial), panel) in s_open)
                if (serial == doc?.RuntimeSerialNumber)
                    return ((Eto.Forms.Control)panel, s_registered[id].Caption);
            return (null, null);
        }

        internal static void ClosePanels(RhinoDoc doc, bool onCloseDocument)
        {
            foreach (var key in s_open.Keys.Where(k => k.Item2 == doc.RuntimeSerialNumber).ToList())
            {
                object panel = s_open[key];
                s_open.Remove(key);
                (panel as IPanel)?.PanelClosing(doc.RuntimeSerialNumber, onCloseDocument);
            }
        }
    }

    public static class LOC
    {
        public static string STR(string english) => english;
    }

    public static class RhinoEtoApp
    {
        private static Eto.Forms.Window s_mainWindow;

        public static Eto.Forms.Window MainWindow => s_mainWindow ??= new Eto.Forms.Form { Title = "Rhino" };
    }

    public enum ShowMessageResult
    {
        OK
    }

    // Each dialog asks on the command line: an empty line keeps what is offered, Esc cancels.
    public static class Dialogs
    {
        public static ShowMessageResult ShowMessage(string message, string title)
        {
            RhinoApp.WriteLine(title + ": " + message);
            return ShowMessageResult.OK;
        }

        public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text)
        {
            text = StandInHost.Ask(title + ": " + message + " <" + defaultText + ">:");
            if (text == null)
                return false;
            if (text.Length == 0)
                text = defaultText;
            return true;
        }

        public static bool ShowNumberBox(string title, string message, ref double number)
        {
            while (true)
            {
                string line = StandInHost.Ask(title + ": " + message + " <" + RhinoMath.Format(number) + ">:")?.Trim();
                if (line == null)
                    return false;
                if (line.Length == 0)
                    return true;
                if (GetBaseClass.TryParseNumber(line, out double value))
                {
                    number = value;
                    return true;
                }
                RhinoApp.WriteLine("Type a number.");
            }
        }

        public static bool ShowColorDialog(ref Color color)
        {
            Color? chosen = AskColor(color);
            if (chosen == null)
                return false;
            color = chosen.Value;
            return true;
        }

        public static bool ShowColorDialog(ref Color4f color, bool allowAlpha)
        {
            Color? chosen = AskColor(color.AsSystemColor());
            if (chosen == null)
                return false;
            color = new Color4f(allowAlpha ? chosen.Value : Color.FromArgb(255, chosen.Value));
            return true;
        }

        private static Color? AskColor(Color current)
        {
            while (true)
            {
                string line = StandInHost.Ask("Select color <" + DisplayPipeline.Format(current) + ">:")?.Trim();
                if (line == null)
                    return null;
                if (line.Length == 0)
                    return current;
                if (GetBaseClass.TryParseColor(line, out Color color))
                    return color;
                RhinoApp.WriteLine("Type a colour as r,g,b or r,g,b,a.");
            }
        }
    }

    public class SaveFileDialog
    {
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }
        public string DefaultExt { get; set; }

        // An empty answer cancels; a name without a folder goes in InitialDirectory.
        public bool ShowSaveDialog()
        {
            string line = StandInHost.Ask("Save file name <" + FileName + ">:")?.Trim();
            if (string.IsNullOrEmpty(line))
                return false;
            if (!Path.HasExtension(line) && !string.IsNullOrEmpty(DefaultExt))
                line += DefaultExt.StartsWith(".") ? DefaultExt : "." + DefaultExt;
            FileName = Path.Combine(InitialDirectory ?? "", line);
            return true;
        }
    }
}

namespace Rhino.UI.Controls
{
    // A thin rule between sections of a panel.
    public class Divider : Eto.Forms.Panel
    {
        public Eto.Drawing.Color Color { get; set; }
    }
}
