using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ExchangeReport.Tests
{
    /// <summary>
    /// Plays the calling application: writes the option files into a new report folder, starts the built
    /// program on it against the Exchange stand-ins, and reads the files that the program writes there
    /// </summary>
    public class ReportRun
    {
        public const string Prefix = "t1";
        public const string General = "ServerHost,6 = localhost\nVersion,6 = 2013\n";

        public static readonly string Stubs = FindStubs(AppContext.BaseDirectory);
        public static readonly string DataFile = Path.Combine(Stubs, "exchange.json");

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "exchangereport-" + Guid.NewGuid().ToString("N")) + "/";

        public ReportRun()
        {
            Directory.CreateDirectory(Folder);
        }

        public ReportRun Options(string chapter, string lines)
        {
            File.WriteAllText(Folder + "report.options_" + chapter, lines);
            return this;
        }

        public ReportRun Section(string chapter, int i, string reportName, string lines = "")
        {
            File.WriteAllText(Folder + "input_" + chapter + "_" + i + "_" + Prefix, "ReportName,6 = " + reportName + "\n" + lines);
            return this;
        }

        /// <summary>Start the program on the report folder, in debug mode unless told otherwise</summary>
        public ReportRun Start(int chapters, bool debug = true, string dataFile = null)
        {
            Directory.CreateDirectory(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LordaNix", "MD3Ent", "logs"));
            if (debug)
                File.WriteAllText(Folder + "debug.txt", "");
            var program = Path.Combine(AppContext.BaseDirectory.Replace("ExchangeReport.Tests", "ExchangeReport"), "ExchangeReport");
            var start = new ProcessStartInfo(program, new[] { "unused", chapters.ToString(), Prefix, Folder })
            {
                WorkingDirectory = Folder,
                RedirectStandardOutput = true,
            };
            start.Environment["PSModulePath"] = Stubs;
            start.Environment["EXCHANGE_STANDIN_DATA"] = dataFile ?? DataFile;
            using (var process = Process.Start(start))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            return this;
        }

        /// <summary>The result file's lines as name and value, e.g. ["A0"] = "ann@contoso.com"</summary>
        public Dictionary<string, string> Result(string chapter, int i)
        {
            return File.ReadAllLines(Folder + "result_" + chapter + "_" + i)
                .ToDictionary(l => l.Substring(0, l.IndexOf(',')), l => l.Substring(l.IndexOf('=') + 2));
        }

        /// <summary>The values of the lines named letter0, letter1, ... up to the result's Count</summary>
        public List<string> Column(string chapter, int i, string letter)
        {
            var result = Result(chapter, i);
            return Enumerable.Range(0, int.Parse(result["Count"])).Select(k => result[letter + k]).ToList();
        }

        private static string FindStubs(string dir)
        {
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs");
        }
    }
}
