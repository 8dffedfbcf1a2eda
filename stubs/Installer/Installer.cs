// Stand-in for the GroundControl setup that the release server serves, which can't be had here.
// Started by the web setup in its download folder, it appends its own file name as a line to
// setup-started.txt in its working directory and exits.
using System;
using System.IO;
using System.Reflection;

static class Installer
{
    static void Main()
    {
        File.AppendAllText("setup-started.txt", Path.GetFileName(Assembly.GetEntryAssembly().Location) + Environment.NewLine);
    }
}
