using System;
using System.Diagnostics;
using System.IO;

namespace telmeren.Hardware.Serial;

/// <summary>
///     Backend code for flashing firmware images to an ESP32 processor through the esptool executable
/// </summary>
public sealed class Esp32Tool : IDisposable {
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

    /// <summary>
    /// Both image paths are fixed from the working directory when the object is built, so changing
    /// directory afterwards does not move them.
    /// </summary>
    public string bootLoader = $@"{Environment.CurrentDirectory}\FirmwareESP32\boot_app0.bin";

    public string bootLoaderBin = $@"{Environment.CurrentDirectory}\FirmwareESP32\app.bin";
    private Process process = new();

    /// <summary>
    ///     Default constructor, using the esptool executable in the current directory
    /// </summary>
    public Esp32Tool() {
        // The executable path is taken from the working directory at construction time, not at
        // flash time.
        EspToolExe = Environment.CurrentDirectory + @"\esptool.exe";
        Verbose = true;
        Debug = true;
    }

    /// <summary>
    ///     Constructor taking the location of the executable as a parameter
    ///     <param name="executable"></param>
    /// </summary>
    public Esp32Tool(string executable) {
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
    ///     Writes the given firmware and partition images to the processor on the given port
    /// </summary>
    public void FlashProgram(string port, string binfile, string binPartitionFile) {
        Flash(port, binfile, binPartitionFile);
    }

    /// <summary>
    ///     Starts the esptool process that writes the images to flash
    /// </summary>
    private void Flash(string port, string binfile, string binPartitionFile) {
        // The port is stored in the Port property so that later reads show the last port used.
        Port = port;

        if (!ExecutableExists()) {
            OnEspToolOutput?.Invoke("No such file");
            return;
        }

        // ArgumentList quotes each item on its own, so paths that contain spaces reach esptool
        // intact.
        var flashProcess = new Process {
            StartInfo = new ProcessStartInfo(EspToolExe) {
                ArgumentList = {
                    "--chip=esp32", $"--port={Port}", "--baud=115200", "--before", "default_reset", "--after", "hard_reset",
                    "write_flash", "-z", "--flash_mode", "dio", "--flash_freq", "40m", "--flash_size", "4MB",
                    "0x1000", $"{bootLoaderBin}", "0x8000", $"{binPartitionFile}", "0xe000", $"{bootLoader}", "0x10000", $"{binfile}"
                },
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            },
            EnableRaisingEvents = true
        };

        // At the end of a stream args.Data is null, so handlers receive a final null message.
        flashProcess.OutputDataReceived += (sender, args) => OnEspToolOutput?.Invoke(args.Data);
        flashProcess.ErrorDataReceived += (sender, args) => OnEspToolOutput?.Invoke(args.Data);
        // The Exited event fires only because EnableRaisingEvents is true, and it arrives on a
        // thread-pool thread.
        flashProcess.Exited += (sender, args) => OnEspToolExited?.Invoke(flashProcess.ExitCode);

        // The echoed command line joins arguments with single spaces and adds no quoting, so it
        // can differ from what the process actually receives.
        OnEspToolOutput?.Invoke($"{flashProcess.StartInfo.FileName} {string.Join(" ", flashProcess.StartInfo.ArgumentList)}");

        try {
            // The reads must begin after Start; both streams are drained at the same time so
            // neither pipe fills up and stalls esptool.
            flashProcess.Start();
            flashProcess.BeginOutputReadLine();
            flashProcess.BeginErrorReadLine();
        } catch (Exception ex) {
            OnEspToolOutput?.Invoke(ex.Message);
            // -1 reports a launch failure through the same callback used for a real exit code.
            OnEspToolExited?.Invoke(-1);
        }
    }

    private bool ExecutableExists() {
        return File.Exists(EspToolExe);
    }

    public void Dispose() {
        // Only the unused field process is disposed; the flashProcess objects created in Flash are
        // left for the garbage collector.
        process.Dispose();
        process = null;
    }
}
