// Plays Android's part at the start: runs the app in its own process whose private folder (HOME, where
// Environment.SpecialFolder.Personal points) lies in the device folder, starts the MainLauncher activity and
// hands the terminal to the screen.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using StandIn;
using Xamarin.Forms.Platform.Android;

static class Launcher
{
    static int Main()
    {
        var device = Phone.Root;
        var files = Directory.CreateDirectory(Path.Combine(device, "files")).FullName;
        if (Path.GetFullPath(Phone.Files) != files)
        {
            var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, $"\"{Assembly.GetEntryAssembly().Location}\"") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = files;
            start.EnvironmentVariables["SCOUT_DEVICE"] = device;
            using (var app = Process.Start(start))
            {
                app.WaitForExit();
                return app.ExitCode;
            }
        }
        Screen.Launch(typeof(Scout.Droid.MainActivity).Assembly).Run(Console.In, Screen.Terminal);
        return 0;
    }
}
