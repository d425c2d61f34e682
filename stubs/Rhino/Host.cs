// Stand-in for Rhino, the program that loads the plug-in: it makes a document with its views,
// loads the plug-in and its commands, and reads typed lines: commands, what a user does with the
// mouse or Rhino's own commands (host actions), answers to prompts, and windows shown as text.
// Written from how the plug-in is called; it does Rhino's part and no more.
using System.Drawing;
using System.Reflection;
using Rhino.Commands;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.Runtime;
using Rhino.UI;

namespace Rhino.Host;

public class Host
{
    // Rhino loads a plug-in once, whatever the number of sessions in this process.
    private static readonly Dictionary<Assembly, (PlugIn PlugIn, List<Command> Commands)> s_loaded = new();
    private static readonly HashSet<PlugIn> s_started = new HashSet<PlugIn>();

    private readonly TextReader m_input;
    private readonly TextWriter m_output;
    private readonly bool m_echo;
    private readonly Dictionary<string, Command> m_commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
    private PlugIn m_plugIn;
    private Command m_running;

    // With echo, each typed line is printed after its prompt, so a transcript reads as a session.
    public Host(TextReader input, TextWriter output, bool echo)
    {
        m_input = input;
        m_output = output;
        m_echo = echo;
        HeadlessPlatform.Start();
        StandInHost.Output = output;
        StandInHost.Ask = Ask;
        StandInHost.RunScript = RunScript;
        StandInHost.ShowModal = window => new WindowSession(this, window, window.Title).Run();
        RhinoDoc previous = RhinoDoc.ActiveDoc;
        RhinoDoc.ActiveDoc = RhinoDoc.CreateNew();
        previous?.Close();
    }

    public TextWriter Output => m_output;

    // Its PlugIn subclass, then every command by its English name, then OnLoad when it loads at
    // startup (otherwise before its first command runs).
    public void LoadPlugIn(string path)
    {
        Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(path));
        if (!s_loaded.TryGetValue(assembly, out var loaded))
        {
            Type[] types = assembly.GetTypes().Where(t => !t.IsAbstract).ToArray();
            var plugIn = (PlugIn)Activator.CreateInstance(types.Single(t => typeof(PlugIn).IsAssignableFrom(t)));
            var commands = types.Where(t => typeof(Command).IsAssignableFrom(t)).Select(t => (Command)Activator.CreateInstance(t)).ToList();
            s_loaded[assembly] = loaded = (plugIn, commands);
            if (plugIn.LoadTime == PlugInLoadTime.AtStartup)
                Load(plugIn);
        }
        m_plugIn = loaded.PlugIn;
        foreach (Command command in loaded.Commands)
            m_commands[command.EnglishName] = command;
        m_output.WriteLine($"{assembly.GetName().Name} loaded: {m_commands.Count} commands.");
    }

    private void Load(PlugIn plugIn)
    {
        if (!s_started.Add(plugIn))
            return;
        string message = "";
        if (plugIn.Load(ref message) != LoadReturnCode.Success)
            m_output.WriteLine("The plug-in failed to load: " + message);
    }

    // Reads command lines until the input ends or Exit.
    public void Run()
    {
        string line;
        while ((line = ReadLine("Command:")) != null && Execute(line))
        {
        }
    }

    // One line typed at the command prompt; false for Exit.
    public bool Execute(string line)
    {
        string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string argument = words.Length > 1 ? words[1].Trim() : null;
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        switch (words.Length == 0 ? "" : words[0].ToLowerInvariant())
        {
            case "":
                break;
            case "exit":
                return false;
            case "setactiveviewport":
                RhinoView view = doc.Views.FirstOrDefault(v => string.Equals(v.ActiveViewport.Name, argument, StringComparison.OrdinalIgnoreCase));
                if (view == null)
                    m_output.WriteLine($"There is no view named {argument}.");
                else if (view != doc.Views.ActiveView)
                {
                    doc.Views.ActiveView = view;
                    RhinoView.RaiseSetActive(view);
                }
                break;
            case "placecamera":
                PlaceCamera(doc.Views.ActiveView);
                break;
            case "viewportsize":
                int[] size = (argument ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => int.TryParse(w, out int n) ? n : 0).ToArray();
                if (size.Length != 2 || size.Any(n => n <= 0))
                    m_output.WriteLine("ViewportSize takes a width and a height in pixels.");
                else
                {
                    doc.Views.ActiveView.Size = new Size(size[0], size[1]);
                    doc.Views.ActiveView.Redraw();
                }
                break;
            case "meshbox":
                Point3d? a = AskPoint("First corner of the box"), b = a == null ? null : AskPoint("Opposite corner");
                if (b != null)
                {
                    doc.Objects.Add(Mesh.CreateFromBox(a.Value, b.Value));
                    doc.Views.Redraw();
                }
                break;
            case "save":
                Save(argument ?? Ask("File to save:"));
                break;
            case "open":
                Open(argument ?? Ask("File to open:"));
                break;
            case "import":
                Open(argument ?? Ask("File to import:"), import: true);
                break;
            case "delete":
                doc.Objects.DeleteAll();
                doc.Views.Redraw();
                break;
            case "panel":
                var (panel, caption) = Panels.OpenFor(doc);
                if (panel == null)
                    m_output.WriteLine("No panel is open.");
                else
                    new WindowSession(this, panel, caption).Run();
                break;
            case "closepanel":
                Panels.ClosePanels(doc, false);
                break;
            case "capture":
                Capture();
                break;
            default:
                RunScript(line, true);
                break;
        }
        AfterLine();
        return true;
    }

    // Rhino's idle time: queued AsyncInvoke actions run, and Idle is raised again while anyone
    // listens, up to a few rounds.
    public void AfterLine()
    {
        for (int round = 0; round < 5; round++)
        {
            HeadlessPlatform.RunAsyncQueue();
            if (!RhinoApp.RaiseIdle())
                break;
        }
        HeadlessPlatform.RunAsyncQueue();
    }

    // A leading "_" is dropped and a leading "-" runs the command scripted.
    public bool RunScript(string script, bool echo)
    {
        string name = script.Trim();
        var mode = RunMode.Interactive;
        while (name.StartsWith('_') || name.StartsWith('-'))
        {
            if (name[0] == '-')
                mode = RunMode.Scripted;
            name = name.Substring(1);
        }
        if (!m_commands.TryGetValue(name, out Command command))
        {
            m_output.WriteLine($"Unknown command: {name}");
            return false;
        }
        Load(m_plugIn);
        Command outer = m_running;
        m_running = command;
        try
        {
            return command.Run(RhinoDoc.ActiveDoc, mode) == Result.Success;
        }
        catch (Exception e)
        {
            m_output.WriteLine($"{command.EnglishName} failed: {e.GetBaseException().Message}");
            return false;
        }
        finally
        {
            m_running = outer;
        }
    }

    // A prompt's answer. F1 calls the running command's help and Capture shows the view, both
    // asking again; Esc or the end of input is null.
    internal string Ask(string prompt)
    {
        while (true)
        {
            string line = ReadLine(prompt);
            string word = line?.Trim();
            if (line == null || string.Equals(word, "Esc", StringComparison.OrdinalIgnoreCase))
                return null;
            if (string.Equals(word, "F1", StringComparison.OrdinalIgnoreCase))
                m_running?.Help();
            else if (string.Equals(word, "Capture", StringComparison.OrdinalIgnoreCase))
                Capture();
            else
                return line;
        }
    }

    internal string ReadLine(string prompt)
    {
        m_output.Write(prompt + " ");
        m_output.Flush();
        string line = m_input.ReadLine();
        if (m_echo || line == null)
            m_output.WriteLine(line);
        return line;
    }

    private Point3d? AskPoint(string prompt)
    {
        var get = new GetPoint();
        get.SetCommandPrompt(prompt);
        return get.Get() == GetResult.Point ? get.Point() : null;
    }

    // Moves the camera as navigating does; the redraw reports the view as modified.
    private void PlaceCamera(RhinoView view)
    {
        Point3d? camera = AskPoint("Camera location"), target = camera == null ? null : AskPoint("Target location");
        if (target == null)
            return;
        view.ActiveViewport.SetCameraLocations(target.Value, camera.Value);
        view.Redraw();
    }

    private void Capture()
    {
        RhinoView view = RhinoDoc.ActiveDoc.Views.ActiveView;
        RhinoViewport viewport = view.ActiveViewport;
        m_output.WriteLine($"{viewport.Name} ({view.Size.Width}x{view.Size.Height}) camera {viewport.CameraLocation}"
            + $" target {viewport.CameraTarget} lens {RhinoMath.Format(viewport.Camera35mmLensLength)}mm:");
        foreach (string call in view.LastFrame)
            m_output.WriteLine("  " + call);
    }

    // The stand-in's own file: the views, then the plug-in's chunk when it asks to write one.
    public void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write("Rhino stand-in document 1");
            writer.Write(doc.Views.Count());
            foreach (RhinoView view in doc.Views)
            {
                RhinoViewport viewport = view.ActiveViewport;
                writer.Write(viewport.Name);
                writer.Write(viewport.IsPerspectiveProjection);
                writer.Write(viewport.Id.ToByteArray());
                foreach (double value in new[] { viewport.CameraLocation.X, viewport.CameraLocation.Y, viewport.CameraLocation.Z,
                    viewport.CameraTarget.X, viewport.CameraTarget.Y, viewport.CameraTarget.Z,
                    viewport.CameraUp.X, viewport.CameraUp.Y, viewport.CameraUp.Z, viewport.Camera35mmLensLength })
                    writer.Write(value);
                writer.Write(view.Size.Width);
                writer.Write(view.Size.Height);
                writer.Write(view == doc.Views.ActiveView);
            }
            var options = new FileWriteOptions();
            bool chunk = m_plugIn != null && m_plugIn.CallWriteDocument(options);
            writer.Write(chunk);
            if (chunk)
            {
                var stream = new MemoryStream();
                m_plugIn.Write(doc, new BinaryArchiveWriter(stream), options);
                writer.Write((int)stream.Length);
                writer.Write(stream.ToArray());
            }
        }
        doc.Path = Path.GetFullPath(path);
        doc.Name = Path.GetFileName(path);
        m_output.WriteLine($"Saved {path}.");
    }

    // Open makes a new document with the saved views and their ids, closes the old one, hands
    // the chunk to the plug-in, then reports the open as ended. An import or a merge reads the
    // chunk into the open document instead.
    public void Open(string path, bool import = false, bool merge = false)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        if (!File.Exists(path))
        {
            m_output.WriteLine($"There is no file {path}.");
            return;
        }
        RhinoDoc doc = import || merge ? RhinoDoc.ActiveDoc : new RhinoDoc();
        byte[] chunk = null;
        using (var reader = new BinaryReader(File.OpenRead(path)))
        {
            reader.ReadString();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string name = reader.ReadString();
                bool perspective = reader.ReadBoolean();
                var id = new Guid(reader.ReadBytes(16));
                double[] v = Enumerable.Range(0, 10).Select(_ => reader.ReadDouble()).ToArray();
                var size = new Size(reader.ReadInt32(), reader.ReadInt32());
                bool active = reader.ReadBoolean();
                if (doc == RhinoDoc.ActiveDoc)
                    continue;
                var view = new RhinoView(doc, name, perspective, new Point3d(v[0], v[1], v[2]), new Point3d(v[3], v[4], v[5]), new Vector3d(v[6], v[7], v[8]));
                view.ActiveViewport.Id = id;
                view.ActiveViewport.Camera35mmLensLength = v[9];
                view.Size = size;
                view.ActiveViewport.Changed = false;
                doc.Views.Add(view);
                if (active)
                    doc.Views.ActiveView = view;
            }
            if (reader.ReadBoolean())
                chunk = reader.ReadBytes(reader.ReadInt32());
        }
        if (doc != RhinoDoc.ActiveDoc)
        {
            doc.Path = Path.GetFullPath(path);
            doc.Name = Path.GetFileName(path);
            RhinoDoc old = RhinoDoc.ActiveDoc;
            RhinoDoc.ActiveDoc = doc;
            Panels.ClosePanels(old, true);
            old.Close();
        }
        if (chunk != null && m_plugIn != null)
            m_plugIn.Read(doc, new BinaryArchiveReader(new MemoryStream(chunk)), new FileReadOptions { ImportMode = import });
        doc.RaiseEndOpen(import || merge);
        doc.Views.Redraw();
        m_output.WriteLine($"{(import ? "Imported" : merge ? "Merged" : "Opened")} {path}.");
    }
}
