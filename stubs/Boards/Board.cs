// Stand-in for a board (Arduino, ESP32, ESP8266, gateway, sweat sensor) on a serial port: once the host has
// the port open it sends a first line, answers each command it receives with the command repeated, and
// sends a reading every half second, like a sketch that reports. See PseudoTerminal.
using System.Collections.Generic;
using System.Diagnostics;

namespace Stubs
{
    public class Board : PseudoTerminal
    {
        private readonly Stopwatch sinceLastLine = Stopwatch.StartNew();
        private int readings;

        public Board(string portName) : base(portName, "\n")
        {
        }

        /// <summary>The commands the board has received, in order.</summary>
        public List<string> Received { get; } = new List<string>();

        protected override void HostOpened()
        {
            Send("ready");
        }

        protected override void Answer(string command)
        {
            lock (Received)
                Received.Add(command);
            Send(command);
        }

        protected override void Idle()
        {
            if (sinceLastLine.ElapsedMilliseconds >= 500)
                Send("reading " + ++readings);
        }

        private void Send(string line)
        {
            WriteLine(line);
            sinceLastLine.Restart();
        }
    }
}
