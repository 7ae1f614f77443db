// Stand-in for the product's own silent setup program, which the installer embeds as original.exe
// and which cannot be had here; a real setup program takes its place. It reads /LOG= and /DIR= and
// accepts and ignores the other switches, creates the install folder, records there what was
// installed, logs what it did and exits 0; when it cannot, it logs why if it can and exits 1.
using System;
using System.IO;

namespace ParaCubeInstaller.EmbeddedSetup {
    internal static class Program {
        private static int Main(string[] args) {
            string logPath = null, directory = null;
            foreach (var arg in args) {
                if (arg.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase)) logPath = arg.Substring(5);
                else if (arg.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)) directory = arg.Substring(5);
            }
            // Without /DIR the folder is the one InstallerWindow.DefaultDirectory falls back to.
            if (directory == null)
                directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "参数魔方");
            try {
                Directory.CreateDirectory(directory);
                var record = Path.Combine(directory, "installed.txt");
                File.WriteAllText(record, "参数魔方 " + DateTime.Now.ToString("s") + Environment.NewLine);
                Log(logPath, "Installed into " + directory + "; wrote " + record);
                return 0;
            } catch (Exception exception) {
                try { Log(logPath, "Install into " + directory + " failed: " + exception.Message); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                return 1;
            }
        }

        private static void Log(string logPath, string message) {
            if (logPath != null) File.AppendAllText(logPath, message + Environment.NewLine);
        }
    }
}
