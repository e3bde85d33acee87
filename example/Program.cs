/*
 * The start: `dotnet run --project example [-- --data DIR] [SCRIPT]` loads the mod into the host
 * and plays the commands of SCRIPT, or of standard input, one a line.
 */
using System;
using System.IO;

namespace BoneBuilder.Example;

internal static class Program
{
    private static int Main(string[] args)
    {
        string data = "UserData", script = null;
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
            else script = args[i];
        Host host = new(data, Console.Out);
        using TextReader input = script == null ? Console.In : File.OpenText(script);
        host.Run(input);
        if (!host.Stopped) host.Execute("quit");
        return 0;
    }
}
