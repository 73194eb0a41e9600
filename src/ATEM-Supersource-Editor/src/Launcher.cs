/*
 * Starts a bundled Node server that hosts a local web UI, then opens that UI in the default
 * browser. Main reads the --no-browser flag and calls Run. If Run throws, Main writes the
 * exception to an error log and shows it in a message box, returning exit code 1. Run checks that
 * the runtime and script exist and probes /api/state for the expected build marker. Only if that
 * probe fails does it kill older matching node processes, start a new server through cmd.exe with
 * its output redirected to log files, and poll until the server answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher
{
    private const string AppName = "Zenvenix ATEM Supersource Editor";
    private const string BaseUrl = "http://127.0.0.1:5177";
    private const string OpenUrl = BaseUrl + "/?v=2.0.3";
    /// <summary>
    /// A server counts as ready only if its state response contains this marker, so a running
    /// server of another build gets replaced.
    /// </summary>
    private const string UiBuild = "pgm-pvw-v2-guides-art";

    [STAThread]
    private static int Main(string[] args)
    {
        bool noBrowser = false;
        // Matching is case-insensitive, and any other arguments are ignored.
        foreach (string arg in args)
        {
            if (string.Equals(arg, "--no-browser", StringComparison.OrdinalIgnoreCase))
            {
                noBrowser = true;
            }
        }

        try
        {
            Run(noBrowser);
            return 0;
        }
        catch (Exception error)
        {
            // The log directory is created again here because the failure may happen before Run
            // creates it. This file is overwritten on each failure, while launch.log is appended
            // to.
            string logRoot = GetLogRoot();
            Directory.CreateDirectory(logRoot);
            string logPath = Path.Combine(logRoot, "launcher-error.log");
            File.WriteAllText(logPath, error.ToString());
            MessageBox.Show(
                "No se pudo iniciar " + AppName + "." + Environment.NewLine + Environment.NewLine +
                "Detalle guardado en:" + Environment.NewLine + logPath,
                AppName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void Run(bool noBrowser)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string logRoot = GetLogRoot();
        Directory.CreateDirectory(logRoot);
        string logPath = Path.Combine(logRoot, "launch.log");
        string node = Path.Combine(root, "runtime", "node.exe");
        string server = Path.Combine(root, "server.cjs");

        WriteLog(logPath, "Iniciando " + AppName);

        if (!File.Exists(node))
        {
            throw new FileNotFoundException("No se encontro el runtime interno de Node.", node);
        }

        if (!File.Exists(server))
        {
            throw new FileNotFoundException("No se encontro server.cjs.", server);
        }

        // If the right build already answers, nothing is killed or started, so a second launch
        // only opens the browser again.
        if (!ServerIsReady())
        {
            StopOldZenvenixServers(logPath);
            WriteLog(logPath, "Arrancando servidor local");
            StartServer(root, node, server, logRoot);

            // Polls up to 60 times at 250 ms, about 15 seconds of sleep plus up to one second per
            // failed probe, and stops at the first success.
            for (int attempt = 0; attempt < 60; attempt++)
            {
                Thread.Sleep(250);
                if (ServerIsReady())
                {
                    break;
                }
            }
        }

        // Both the already-running path and the timeout path end at this single check.
        if (!ServerIsReady())
        {
            WriteLog(logPath, "El servidor no respondio con la version esperada en " + BaseUrl);
            throw new InvalidOperationException("El servidor local no ha respondido con la version esperada en " + BaseUrl);
        }

        WriteLog(logPath, "Servidor activo en " + BaseUrl);

        if (!noBrowser)
        {
            ProcessStartInfo openBrowser = new ProcessStartInfo();
            openBrowser.FileName = OpenUrl;
            // Shell execution hands the URL to the system's default browser.
            openBrowser.UseShellExecute = true;
            Process.Start(openBrowser);
        }
    }

    private static void StartServer(string appRoot, string node, string server, string logRoot)
    {
        string serverLog = Path.Combine(logRoot, "server.log");
        string errorLog = Path.Combine(logRoot, "server-error.log");
        // /d skips AutoRun commands and /c exits when done. The outer quote pair wraps the whole
        // command so cmd keeps the inner quoted paths intact. >> and 2>> append stdout and stderr
        // to separate logs.
        string arguments = "/d /c \"\"" + node + "\" \"" + server + "\" >> \"" + serverLog + "\" 2>> \"" + errorLog + "\"\"";

        ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = "cmd.exe";
        startInfo.Arguments = arguments;
        startInfo.WorkingDirectory = appRoot;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        // The process is not tracked, so readiness is known only through polling.
        Process.Start(startInfo);
    }

    private static bool ServerIsReady()
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + "/api/state");
            request.Method = "GET";
            request.Timeout = 1000;
            request.ReadWriteTimeout = 1000;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return false;
                }

                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string body = reader.ReadToEnd();
                    // This is a plain substring test, so it matches only compact JSON with no
                    // spaces around the colon.
                    return body.Contains("\"uiBuild\":\"" + UiBuild + "\"");
                }
            }
        }
        catch
        {
            // Refused connections, timeouts and error statuses, which GetResponse raises as
            // exceptions, all count as not ready.
            return false;
        }
    }

    private static void StopOldZenvenixServers(string launchLog)
    {
        foreach (Process process in Process.GetProcessesByName("node"))
        {
            try
            {
                // MainModule can throw for processes the launcher cannot inspect, and the empty
                // catch skips those.
                string processPath = process.MainModule?.FileName;
                if (string.IsNullOrEmpty(processPath))
                {
                    continue;
                }

                // All three conditions must hold, so node processes from other locations keep
                // running.
                bool isZenvenixRuntime = processPath.IndexOf("\\Zenvenix\\", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    processPath.IndexOf("ATEM Supersource", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    processPath.EndsWith("\\runtime\\node.exe", StringComparison.OrdinalIgnoreCase);

                if (isZenvenixRuntime)
                {
                    WriteLog(launchLog, "Cerrando servidor anterior: " + processPath);
                    process.Kill();
                    // Waits up to three seconds so the old process has exited before the new
                    // server starts.
                    process.WaitForExit(3000);
                }
            }
            catch
            {
            }
        }
    }

    private static void WriteLog(string path, string message)
    {
        File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
    }

    private static string GetLogRoot()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "Zenvenix", "ATEM Supersource Editor", "logs");
    }
}
