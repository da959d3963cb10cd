using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zaggit.Tests
{
    /// <summary>
    /// The built program run as a user runs it, sending to the loopback broadcast address so that
    /// every client on this machine receives, with its isolated storage under a home folder of
    /// the test's own.
    /// </summary>
    sealed class Client : IDisposable
    {
        public static readonly string Name = Environment.UserName;
        public readonly string Home;
        readonly Process _Process;
        readonly StringBuilder _Output = new StringBuilder();

        public Client(string home = null)
        {
            Home = home ?? Directory.CreateTempSubdirectory("zaggit-").FullName;
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Zaggit.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["HOME"] = Home;
            start.Environment["XDG_DATA_HOME"] = Path.Combine(Home, "data");
            start.Environment["ZAGGIT_ADDRESS"] = "127.255.255.255";
            _Process = new Process { StartInfo = start };
            _Process.OutputDataReceived += (s, e) => { lock (_Output) _Output.AppendLine(e.Data); };
            _Process.ErrorDataReceived += (s, e) => { lock (_Output) _Output.AppendLine(e.Data); };
            _Process.Start();
            _Process.BeginOutputReadLine();
            _Process.BeginErrorReadLine();
        }

        public string Output { get { lock (_Output) return _Output.ToString(); } }

        public string SettingsXml
        {
            get { return File.ReadAllText(Directory.GetFiles(Home, "Settings.xml", SearchOption.AllDirectories)[0]); }
        }

        public void Type(string line)
        {
            _Process.StandardInput.WriteLine(line);
        }

        /// <summary>Waits up to 15 seconds for the text to be shown, and returns all output.</summary>
        public string WaitFor(string text)
        {
            for (int i = 0; i < 150 && !Output.Contains(text); i++)
                Thread.Sleep(100);
            Assert.Contains(text, Output);
            return Output;
        }

        /// <summary>Types #q and waits up to 15 seconds for the program to end by itself.</summary>
        public bool Quit()
        {
            if (!_Process.HasExited)
                Type("#q");
            return _Process.WaitForExit(15000);
        }

        /// <summary>Closes standard input and tells whether the program then ended without error.</summary>
        public bool EndInput()
        {
            _Process.StandardInput.Close();
            return _Process.WaitForExit(15000) && _Process.ExitCode == 0;
        }

        public void Dispose()
        {
            if (!Quit())
                _Process.Kill();
            _Process.WaitForExit();
        }
    }
}
