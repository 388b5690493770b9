using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RspakTool.Tests
{
    /// <summary>
    /// Runs the built RspakTool.dll with dotnet, as a user does, and writes its input files.
    /// </summary>
    static class Tool
    {
        static readonly string root = Path.Combine(Path.GetTempPath(), "rspaktool-tests-" + Environment.ProcessId);

        static Tool()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                if (Directory.Exists(root))
                {
                    Directory.Delete(root, true);
                }
            };
        }

        public static (int Code, string Output) Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RspakTool.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public static string NewDir()
        {
            string dir = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes each file, by its path relative to dir, creating its folders.
        /// </summary>
        public static void Write(string dir, params (string Path, string Text)[] files)
        {
            foreach ((string path, string text) in files)
            {
                string full = Path.Combine(dir, path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllText(full, text);
            }
        }

        /// <summary>
        /// Writes a small rslib: a zip holding a PIM.xml that defines one model of MechanismType 2,
        /// and a Preview.png.
        /// </summary>
        public static void WriteRslib(string path, string modelName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("PIM.xml").Open()))
                {
                    w.Write("<PIM><MechanismDef><MechanismType Value=\"2\"/><ModelName>" + modelName + "</ModelName></MechanismDef></PIM>");
                }
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("Preview.png").Open()))
                {
                    w.Write("preview of " + modelName);
                }
            }
        }

        /// <summary>
        /// The entries of a zip, by name, with their text.
        /// </summary>
        public static Dictionary<string, string> Entries(string zipPath)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                return zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
            }
        }
    }
}
