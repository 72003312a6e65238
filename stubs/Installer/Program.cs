// Stand-in for the app's installer, which a Windows machine would run to install an update. It records that it
// ran, and with which arguments, in installer-ran.txt beside itself.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        string line = "Installer stand-in ran with: " + string.Join(" ", args);
        Console.WriteLine(line);
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer-ran.txt"), line + Environment.NewLine);
    }
}
