// Opens a board through the library and prints its first reply, then weighs with a LabjackU3Scale.
// The host's part comes first: a stand-in board on COM5 and a simulated U3 with 0.42 V on AIN0.
using System;
using System.Threading;
using LabJack.LabJackUD;
using Stubs;
using telmeren.Hardware.Serial;
using telmeren.Hardware.WeightScale;

using var board = new Board("COM5");
SimulatedU3.Attach(320000001).InputVoltages[0] = 0.42;

var arduino = new Arduino(5);
var replied = new ManualResetEventSlim();
arduino.MessageReceived += (s, e) => { if (!replied.IsSet) Console.WriteLine("Board replied: " + e.Message); replied.Set(); };
arduino.Open();
arduino.Send("HELLO");
replied.Wait(5000);
arduino.Close();

using var scale = new LabjackU3Scale(320000001, 0) { Gain = 100 };
Console.WriteLine(scale + " weighs " + scale.GetWeight(10));
