// Stand-in for the RustDesk 1.4.9 client and its installer, which can't be had here: it does only what the launcher asks of it and opens no connection.
using System;
using System.IO;
using System.Reflection;

internal static class Program {
    static int Main(string[] args) {
        string self = Assembly.GetExecutingAssembly().Location;
        string dir = Path.GetDirectoryName(self);
        if (args.Length == 1 && args[0] == "--silent-install") {
            string target = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "RustDesk");
            Directory.CreateDirectory(target);
            File.Copy(self, Path.Combine(target, "rustdesk.exe"), true);
            File.Copy(Path.Combine(dir, "librustdesk.dll"), Path.Combine(target, "librustdesk.dll"), true);
            return 0;
        }
        string config = Path.Combine(dir, "config.txt");
        if (args.Length == 2 && args[0] == "--config") { File.WriteAllText(config, args[1]); return 0; }
        File.AppendAllText(Path.Combine(dir, "rustdesk.log"), "started with " + (File.Exists(config) ? File.ReadAllText(config) : Path.GetFileName(self)) + Environment.NewLine);
        return 0;
    }
}
