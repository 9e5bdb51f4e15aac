// Attaches a simulated camera and shows a Form hosting one VideoSource on it, started.
using System;
using System.Drawing;
using System.Windows.Forms;
using AForge.Video.DirectShow;
using telmeren.Hardware.Webcam;

static class Program
{
    [STAThread]
    static void Main()
    {
        SimulatedCamera.Attach("Example camera", new VideoCapabilities(new Size(320, 240), 15));
        var source = new VideoSource(0) { Dock = DockStyle.Fill };
        var form = new Form { Text = "VideoSource example", ClientSize = new Size(320, 240) };
        form.Controls.Add(source);
        form.Shown += (s, e) => source.Start();
        Application.Run(form);
    }
}
