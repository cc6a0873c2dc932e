// Part of the Aspose.Words and Aspose.Cells stand-ins (both compile this file): runs LibreOffice
// headless to convert a file. One run at a time per process, each process with its own profile
// folder, removed when the process ends (or by a later process, when it was killed); a run that
// hangs is killed.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Aspose
{
    internal static class LibreOffice
    {
        private static readonly object Gate = new object();
        private static string profile;

        /// <summary>Lines that the last run wrote to its error output.</summary>
        public static string LastErrors { get; private set; } = string.Empty;

        private static void Remove(string folder)
        {
            try { Directory.Delete(folder, true); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Converts source into outDir as targetFormat ("pdf", "docx:MS Word 2007 XML", ...);
        /// returns the new file's path, or null when LibreOffice wrote none.
        /// </summary>
        public static string Convert(string source, string targetFormat, string outDir, string inFilter)
        {
            lock (Gate)
            {
                if (profile == null)
                {
                    // A profile left by a process that was ended before it could remove it goes now.
                    foreach (var stale in Directory.GetDirectories(Path.GetTempPath(), "renvetix-office-*"))
                        if (int.TryParse(Path.GetFileName(stale).Substring("renvetix-office-".Length), out var pid) && !Directory.Exists("/proc/" + pid))
                            Remove(stale);
                    profile = Path.Combine(Path.GetTempPath(), "renvetix-office-" + Process.GetCurrentProcess().Id);
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => Remove(profile);
                }
                var arguments = new StringBuilder("--headless --norestore --nologo --nolockcheck --nodefault ");
                arguments.Append("\"-env:UserInstallation=").Append(new Uri(profile).AbsoluteUri).Append("\" ");
                if (inFilter != null)
                    arguments.Append("\"--infilter=").Append(inFilter).Append("\" ");
                arguments.Append("--convert-to \"").Append(targetFormat).Append("\" --outdir \"").Append(outDir).Append("\" \"").Append(Path.GetFullPath(source)).Append('"');
                var start = new ProcessStartInfo("soffice", arguments.ToString())
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                var errors = new StringBuilder();
                using (var process = Process.Start(start))
                {
                    process.OutputDataReceived += (s, e) => { };
                    process.ErrorDataReceived += (s, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (errors) errors.AppendLine(e.Data); };
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    if (!process.WaitForExit(180000))
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                    process.WaitForExit();
                }
                LastErrors = errors.ToString();
                var extension = targetFormat.Split(':')[0];
                var result = Path.Combine(outDir, Path.GetFileNameWithoutExtension(source) + "." + extension);
                return File.Exists(result) ? result : null;
            }
        }
    }
}
