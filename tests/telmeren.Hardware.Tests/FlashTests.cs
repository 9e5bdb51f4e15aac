/*
 * Runs the Esp32Tool, Esp8266Tool and EspTool flashers against the esptool script in the
 * repository's stubs folder. It checks what reaches their OnEspToolOutput and OnEspToolExited
 * events. Output lines go into a concurrent queue and exit codes into a BlockingCollection, so the
 * test thread can wait for events raised elsewhere; null output lines mark the end of output. Each
 * test gets a temporary folder for its image files, removed in Dispose. The flashed bytes are read
 * back from a file named after the port in the working directory and then deleted.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using telmeren.Hardware.Serial;
using Xunit;

namespace telmeren.Hardware.Tests
{
    public class FlashTests : IDisposable
    {
        private static readonly string esptool = FindEsptool();
        /// <summary>
        /// xUnit creates a new instance for each test, so every test writes its images into its own
        /// folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly ConcurrentQueue<string> output = new ConcurrentQueue<string>();
        private readonly BlockingCollection<int> exits = new BlockingCollection<int>();

        /// <summary>
        /// This walks up from the test binaries' folder until stubs/esptool exists. At the
        /// file-system root GetDirectoryName returns null and Path.Combine throws
        /// ArgumentNullException, so the static field cannot be initialized.
        /// </summary>
        private static string FindEsptool()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "esptool")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", "esptool");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string Image(string name, string content)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>The exit code, once the output has ended too.</summary>
        private int Exit()
        {
            // This waits up to 10 s for an exit code, then up to 5 s for two null lines in the
            // queue.
            Assert.True(exits.TryTake(out int code, 10000));
            SpinWait.SpinUntil(() => output.Count(line => line == null) == 2, 5000);
            return code;
        }

        [Fact]
        public void Esp32ToolFlashesBootloaderPartitionsAndProgram()
        {
            var tool = new Esp32Tool(esptool) { bootLoader = Image("boot_app0.bin", "B"), bootLoaderBin = Image("bootloader.bin", "L") };
            tool.OnEspToolOutput += output.Enqueue;
            tool.OnEspToolExited += exits.Add;
            tool.FlashProgram("COM31", Image("program.bin", "P"), Image("partitions.bin", "T"));

            Assert.Equal(0, Exit());
            Assert.StartsWith(esptool + " --chip=esp32 --port=COM31", output.First());
            // Each of the four images is expected to produce one line starting with Wrote.
            Assert.Equal(4, output.Count(line => line != null && line.StartsWith("Wrote")));
            var flash = File.ReadAllBytes("COM31.flash");
            File.Delete("COM31.flash");
            // Each image holds one character, expected at its own address: bootloader.bin at
            // 0x1000, partitions.bin at 0x8000, boot_app0.bin at 0xe000 and the program at
            // 0x10000.
            Assert.Equal(new[] { 'L', 'T', 'B', 'P' }, new[] { 0x1000, 0x8000, 0xe000, 0x10000 }.Select(a => (char)flash[a]));
        }

        [Fact]
        public void Esp8266ToolAndEspToolFlashAtZero()
        {
            var esp8266 = new Esp8266Tool(esptool);
            esp8266.OnEspToolOutput += output.Enqueue;
            esp8266.OnEspToolExited += exits.Add;
            esp8266.FlashProgram("COM32", Image("a.bin", "8266"));
            Assert.Equal(0, Exit());

            var esp = new EspTool(esptool);
            esp.OnEspToolOutput += output.Enqueue;
            esp.OnEspToolExited += exits.Add;
            esp.FlashProgram("COM33", Image("b.bin", "esp"));
            Assert.Equal(0, Exit());

            Assert.Equal("8266", File.ReadAllText("COM32.flash"));
            Assert.Equal("esp", File.ReadAllText("COM33.flash"));
            File.Delete("COM32.flash");
            File.Delete("COM33.flash");
            // EspTool is expected to run esptool with the port and write_flash at address 0x0
            // followed by the image path.
            Assert.Contains(esptool + " --port COM33 write_flash 0x0 " + Path.Combine(folder, "b.bin"), output);
        }

        [Fact]
        public void EsptoolErrorsAndMissingExecutablesReachTheCaller()
        {
            var tool = new EspTool(esptool);
            tool.OnEspToolOutput += output.Enqueue;
            tool.OnEspToolExited += exits.Add;
            // An image path that does not exist is expected to make the script print no such image
            // and exit with 2.
            tool.FlashProgram("COM34", Path.Combine(folder, "missing.bin"));
            Assert.Equal(2, Exit());
            Assert.Contains(output, line => line != null && line.Contains("no such image"));

            // This tool gets no exit handler. The test checks only that the last output line is No
            // such file.
            var missing = new Esp8266Tool(Path.Combine(folder, "nothere"));
            missing.OnEspToolOutput += output.Enqueue;
            missing.FlashProgram("COM34", "a.bin");
            Assert.Equal("No such file", output.Last());

            // A text file that cannot be started as a program is expected to report exit code -1
            // through OnEspToolExited.
            var unstartable = new Esp32Tool(Image("not-a-program", "text"));
            unstartable.OnEspToolOutput += output.Enqueue;
            unstartable.OnEspToolExited += exits.Add;
            unstartable.FlashProgram("COM34", "a.bin", "b.bin");
            Assert.True(exits.TryTake(out int code, 5000));
            Assert.Equal(-1, code);
        }
    }
}
