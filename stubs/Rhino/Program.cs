// Part of the Rhino stand-in: starts the host with the plug-in given by path.
namespace Rhino.Host;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: dotnet run --project stubs/Rhino -- <path of the built plug-in>");
            return 2;
        }
        var host = new Host(Console.In, Console.Out, Console.IsInputRedirected);
        host.LoadPlugIn(args[0]);
        host.Run();
        return 0;
    }
}
