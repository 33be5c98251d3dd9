// Stand-in for the shop's point-of-sale app (TORTABEX_RETAIL.exe and TORTABEX_MANAGE.exe), another
// program that is not rebuilt here. build.sh builds it under both names. Started by
// Program.StartApp, it appends one line to started.txt in its working folder: its own path, then
// each argument it got, separated by tabs. Then it exits.
using System;
using System.IO;
using System.Reflection;

internal static class App
{
    private static void Main(string[] args)
    {
        File.AppendAllText("started.txt", Assembly.GetEntryAssembly().Location + "\t" + string.Join("\t", args) + Environment.NewLine);
    }
}
