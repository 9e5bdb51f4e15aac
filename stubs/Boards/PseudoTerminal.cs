// Stand-in for a serial port with a device behind it, which this machine lacks: a raw pseudo-terminal whose
// slave side is linked under a port name (COM5 in the working directory, or /dev/ttyUSB3), with the device
// on the master side. Reads on the master fail with EIO while the host has the port closed.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Stubs
{
    public abstract class PseudoTerminal : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        private const short POLLIN = 1, POLLHUP = 16;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern int ptsname_r(int fd, byte[] buf, int len);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, int n, int timeout);
        [DllImport("libc")] private static extern int read(int fd, byte[] buf, int count);
        [DllImport("libc")] private static extern int write(int fd, byte[] buf, int count);

        private readonly int master;
        private readonly string link;
        private readonly string lineEnd;
        private readonly Thread thread;
        private volatile bool running = true;

        protected PseudoTerminal(string portName, string lineEnd)
        {
            this.lineEnd = lineEnd;
            master = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            var name = new byte[128];
            ptsname_r(master, name, name.Length);
            string slave = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

            // Raw, without echo; opened and closed once so that the master sees the host's port as closed.
            int fd = open(slave, 2 | 0x100);
            var termios = new byte[256];
            tcgetattr(fd, termios);
            cfmakeraw(termios);
            tcsetattr(fd, 0, termios);
            close(fd);

            link = portName;
            File.Delete(link);
            File.CreateSymbolicLink(link, slave);
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        /// <summary>True while the host has the port open.</summary>
        public bool HostOpen { get; private set; }

        protected abstract void HostOpened();

        protected abstract void Answer(string command);

        protected virtual void Idle()
        {
        }

        protected void WriteLine(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text + lineEnd);
            write(master, bytes, bytes.Length);
        }

        private void Run()
        {
            var buffer = new byte[4096];
            while (running)
            {
                var fds = new PollFd { fd = master, events = POLLIN };
                poll(ref fds, 1, 50);
                if ((fds.revents & POLLHUP) != 0)
                {
                    HostOpen = false;
                    Thread.Sleep(20);
                    continue;
                }
                if (!HostOpen)
                {
                    HostOpen = true;
                    Thread.Sleep(100);
                    HostOpened();
                }
                if ((fds.revents & POLLIN) == 0)
                {
                    Idle();
                    continue;
                }
                int n = read(master, buffer, buffer.Length);
                // Each read is taken as whole commands: one for each CR or LF ended part, or the bytes as they came.
                foreach (var command in Encoding.ASCII.GetString(buffer, 0, Math.Max(n, 0)).Split('\r', '\n'))
                    if (command.Length > 0)
                        Answer(command);
            }
        }

        public void Dispose()
        {
            running = false;
            thread.Join();
            close(master);
            File.Delete(link);
        }
    }
}
