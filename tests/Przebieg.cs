/*
 * Each instance sets up one run of the program in its own temporary root: it creates source,
 * target, current and program folders, copies the exe and its two libraries, writes a config
 * naming only the source and target paths, and copies the given data files from the test output's
 * data folder. uruchom starts the run and keeps the standard output in wyjscie, while czytaj and
 * wyniki then read the target folder. The folders are not removed afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace cv_glue.Tests
{
    /// <summary>
    /// One start of the program as its user makes it: a copy of cv_glue.exe with its own
    /// cv_glue.config beside it, fresh source and target folders, a fresh current folder, and
    /// `mono cv_glue.exe AUTO` with the Polish locale and MONO_IOMAP=all.
    /// </summary>
    class Przebieg
    {
        public readonly string src, trg, cwd, prog;
        public string wyjscie = "";

        public Przebieg(params string[] dane)
        {
            // Eight hex characters of a new GUID keep runs of different tests apart.
            string root = Path.Combine(Path.GetTempPath(), "cvg" + Guid.NewGuid().ToString("N").Substring(0, 8));
            src = Path.Combine(root, "src");
            trg = Path.Combine(root, "trg");
            cwd = Path.Combine(root, "cwd");
            prog = Path.Combine(root, "prog");
            foreach (string d in new[] { src, trg, cwd, prog }) { Directory.CreateDirectory(d); }
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string f in new[] { "cv_glue.exe", "Microsoft.Office.Interop.Excel.dll", "ExcelDataReader.dll" })
            {
                File.Copy(Path.Combine(bin, f), Path.Combine(prog, f));
            }
            File.WriteAllText(Path.Combine(prog, "cv_glue.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration><appSettings>\n" +
                "  <add key=\"pth_src\" value=\"" + src + "\" />\n" +
                "  <add key=\"pth_trg\" value=\"" + trg + "\" />\n" +
                "</appSettings></configuration>\n");
            foreach (string d in dane) { File.Copy(Path.Combine(bin, "data", d), Path.Combine(src, d)); }
        }

        public string uruchom()
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(prog, "cv_glue.exe") + "\" AUTO")
            {
                WorkingDirectory = cwd,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["LANG"] = "pl_PL.UTF-8";
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                // Both pipes are read asynchronously before waiting, so the child cannot block on
                // a full pipe while the other one is being drained.
                var blad = p.StandardError.ReadToEndAsync();
                var wy = p.StandardOutput.ReadToEndAsync();
                // A run longer than two minutes is killed and ends the test with a
                // TimeoutException.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(); }
                wyjscie = wy.Result;
                // A nonzero exit code fails the test with both the standard output and error text.
                if (p.ExitCode != 0) { throw new Exception("kod " + p.ExitCode + ": " + wyjscie + blad.Result); }
            }
            return wyjscie;
        }

        public string czytaj(string plik) { return File.ReadAllText(Path.Combine(trg, plik)); }

        /// <summary>
        /// Ordinal order puts upper-case names before lower-case ones, so dziwne_operacje.txt
        /// always comes last.
        /// </summary>
        public string[] wyniki() { return Directory.GetFiles(trg).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray(); }
    }
}
