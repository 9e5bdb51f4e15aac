using System;
using System.Diagnostics;
using System.IO;

namespace telmeren.Hardware.Serial;

/// <summary>
///     This is tool for communicating with e8266 and esp32 processors
/// </summary>
public sealed class EspTool : IDisposable {
    public enum SignResult {
        Success = 0,
        Failed = 1,
        Warning = 2
    }

    public delegate void StatusReport(string message);

    public delegate void ExitReport(int exitcode);

    private string _espToolExe;
    private string _port;
    private bool _verbose;
    private bool _debug;

    private Process process = new();

    /// <summary>
    ///     Default constructor, taking the location of the executable as a parameter
    ///     <param name="executable"></param>
    /// </summary>
    public EspTool(string executable) {
        EspToolExe = executable;
        Verbose = true;
        Debug = true;
    }

    public string EspToolExe {
        get => _espToolExe;
        set => _espToolExe = value;
    }

    public string Port {
        get => _port;
        set => _port = value;
    }

    public bool Verbose {
        get => _verbose;
        set => _verbose = value;
    }

    public bool Debug {
        get => _debug;
        set => _debug = value;
    }

    /// <summary>
    ///     External output catching method. Returned messages from the estool will be passed through this call
    /// </summary>
    public event StatusReport OnEspToolOutput;

    /// <summary>
    ///     External exit catching method. Returned exit code from the esptool will be passed through this call.
    /// </summary>
    public event ExitReport OnEspToolExited;

    /// <summary>
    ///     Writes the given firmware image to the processor on the given port
    /// </summary>
    public void FlashProgram(string port, string binfile) {
        Flash(port, binfile);
    }

    /// <summary>
    ///     Starts the esptool process that writes the image to flash
    /// </summary>
    private void Flash(string port, string binfile) {
        Port = port;

        if (!ExecutableExists()) {
            OnEspToolOutput?.Invoke("No such file");
            return;
        }

        var flashProcess = new Process {
            StartInfo = new ProcessStartInfo(EspToolExe) {
                ArgumentList = { "--port", $"{Port}", "write_flash", "0x0", $"{binfile}" },
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            },
            EnableRaisingEvents = true
        };

        flashProcess.OutputDataReceived += (sender, args) => OnEspToolOutput?.Invoke(args.Data);
        flashProcess.ErrorDataReceived += (sender, args) => OnEspToolOutput?.Invoke(args.Data);
        // Exited depends on EnableRaisingEvents and arrives on a worker thread.
        flashProcess.Exited += (sender, args) => OnEspToolExited?.Invoke(flashProcess.ExitCode);

        OnEspToolOutput?.Invoke($"{flashProcess.StartInfo.FileName} {string.Join(" ", flashProcess.StartInfo.ArgumentList)}");

        try {
            flashProcess.Start();
            // Reading both streams at once keeps esptool from stalling on full pipes.
            flashProcess.BeginOutputReadLine();
            flashProcess.BeginErrorReadLine();
        } catch (Exception ex) {
            OnEspToolOutput?.Invoke(ex.Message);
            // -1 marks a launch failure rather than an exit code from esptool.
            OnEspToolExited?.Invoke(-1);
        }
    }

    private bool ExecutableExists() {
        return File.Exists(EspToolExe);
    }

    public void Dispose() {
        process.Dispose();
        process = null;
    }
}
