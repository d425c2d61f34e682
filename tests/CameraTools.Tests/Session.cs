using System.Diagnostics;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.Display;
using Rhino.Host;
using Xunit;

// The plug-in keeps its watch list and handlers in static state, as it does in Rhino, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CameraTools.Tests;

// The stand-in host in this process, with the plug-in loaded as Rhino loads it: each session is
// a new document with the four standard views and an empty watch list.
internal static class Session
{
    // The camera library is written to the plug-in's settings folder: keep it out of the user's.
    [ModuleInitializer]
    internal static void UseOwnSettingsFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("CameraTools.Tests").FullName);

    internal static Host Start(string input = "")
    {
        WatchedViewports.watchList.Clear();
        WatchedViewport.SyncMaskConduit();
        LockSettings.MinTargetPercent = LockSettings.DefaultMinTargetPercent;
        var host = new Host(new StringReader(input), new StringWriter(), true);
        host.LoadPlugIn(typeof(CameraToolsPlugIn).Assembly.Location);
        return host;
    }

    // Types the lines into a new session; returns what the host printed.
    internal static string Run(params string[] lines)
    {
        var host = Start(string.Join("\n", lines) + "\n");
        host.Run();
        return host.Output.ToString();
    }

    // The same, in a host process of its own with a settings folder of its own.
    internal static string RunProcess(params string[] lines)
    {
        string folder = AppContext.BaseDirectory;
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(folder, "Rhino.dll"), Path.Combine(folder, "CameraTools.dll") },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["XDG_CONFIG_HOME"] = Directory.CreateTempSubdirectory("CameraTools.Tests").FullName }
        };
        using var process = Process.Start(start);
        process.StandardInput.Write(string.Join("\n", lines) + "\n");
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    internal static RhinoView ActiveView => RhinoDoc.ActiveDoc.Views.ActiveView;

    internal static RhinoView View(string name) => RhinoDoc.ActiveDoc.Views.Single(v => v.ActiveViewport.Name == name);

    internal static WatchedViewport Watched => WatchedViewports.Find(View("Perspective").ActiveViewportID);

    // The draw calls of each Capture in the output, in order.
    internal static List<string[]> Captures(string output)
    {
        string[] lines = output.Split('\n');
        return Enumerable.Range(0, lines.Length).Where(i => lines[i].StartsWith("Command: Capture"))
            .Select(i => lines.Skip(i + 2).TakeWhile(line => line.StartsWith("  ")).Select(line => line.Trim()).ToArray())
            .ToList();
    }
}
