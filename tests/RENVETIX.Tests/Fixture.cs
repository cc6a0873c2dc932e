using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Every test prints through the one console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENVETIX.Tests
{
    /// <summary>A fresh folder a test, and the program run as its users run it.</summary>
    public abstract class Fixture : IDisposable
    {
        protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "renvetix-test-" + Guid.NewGuid())).FullName;

        public void Dispose() => Directory.Delete(Dir, true);

        protected string PathOf(string name) => Path.Combine(Dir, name);

        protected string Write(string name, string text)
        {
            File.WriteAllText(PathOf(name), text);
            return PathOf(name);
        }

        /// <summary>Runs MainClass.Main and returns what it printed.</summary>
        protected static string Run(params string[] args) => ConsoleOutput(() => ElsaTia.AsposeExtensions.MainClass.Main(args));

        /// <summary>Runs the action and returns what it printed to the console.</summary>
        protected static string ConsoleOutput(Action action)
        {
            var output = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>The value after "key:" on the printed lines.</summary>
        protected static string[] Printed(string output, string key) =>
            Regex.Matches(output, "^∞.*? " + key + ":(.*)$", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToArray();

        /// <summary>Converts a file with LibreOffice, as a user would make one with an office program.</summary>
        protected string Office(string source, string format, string inFilter = null)
        {
            var arguments = $"--headless --norestore \"-env:UserInstallation=file://{Dir}/profile\" " + (inFilter == null ? "" : $"\"--infilter={inFilter}\" ") + $"--convert-to {format} --outdir \"{Dir}\" \"{source}\"";
            using (var process = Process.Start(new ProcessStartInfo("soffice", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            var result = Path.Combine(Dir, Path.GetFileNameWithoutExtension(source) + "." + format.Split(':')[0]);
            Assert.True(File.Exists(result), "LibreOffice made no " + result);
            return result;
        }

        /// <summary>
        /// A 40 x 20 PNG, red on its left half and blue on its right. libgdiplus saves no resolution,
        /// so the pHYs chunk (pixels a metre) goes in after the header here.
        /// </summary>
        protected string Picture(string name, float dpi = 96)
        {
            var png = new MemoryStream();
            using (var bitmap = new System.Drawing.Bitmap(40, 20))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.Clear(System.Drawing.Color.Red);
                    graphics.FillRectangle(System.Drawing.Brushes.Blue, 20, 0, 20, 20);
                }
                bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
            Func<uint, byte[]> bigEndian = value => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
            var metre = (uint)Math.Round(dpi / 0.0254);
            var chunk = System.Text.Encoding.ASCII.GetBytes("pHYs").Concat(bigEndian(metre)).Concat(bigEndian(metre)).Concat(new byte[] { 1 }).ToArray();
            var crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();
            crc.Update(chunk);
            var bytes = png.ToArray();
            File.WriteAllBytes(PathOf(name), bytes.Take(33).Concat(bigEndian(9)).Concat(chunk).Concat(bigEndian((uint)crc.Value)).Concat(bytes.Skip(33)).ToArray());
            return PathOf(name);
        }

        /// <summary>A copy encrypted with a password (protect.js), as an office program saves one.</summary>
        protected string Protect(string package, string password)
        {
            var target = PathOf("protected" + Path.GetExtension(package));
            var script = Path.Combine(Path.GetDirectoryName(SourceFile()), "protect.js");
            using (var process = Process.Start(new ProcessStartInfo("node", $"\"{script}\" \"{package}\" \"{target}\" {password}") { UseShellExecute = false }))
                process.WaitForExit();
            Assert.True(File.Exists(target), "node wrote no " + target);
            return target;
        }

        private static string SourceFile([System.Runtime.CompilerServices.CallerFilePath] string path = null) => path;
    }
}
