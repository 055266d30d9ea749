using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The current directory is one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs a program's own entry point in-process as the program runs: the current directory set to a
// fresh bench folder, Console's in and out redirected, and each message box closed as it appears,
// its caption and text recorded.
class Bench : IDisposable
{
    public string Dir = Path.Combine(Path.GetTempPath(), "bench-" + Guid.NewGuid().ToString("N"));
    public List<string> Captions = new List<string>();
    public List<string> Boxes = new List<string>();
    public StringWriter Output = new StringWriter();
    string home = Environment.CurrentDirectory;
    List<Process> boards = new List<Process>();

    public Bench()
    {
        Directory.CreateDirectory(Dir);
        Environment.CurrentDirectory = Dir;
    }

    public const string Ftdi = "FTDIBUS\\VID_0403+PID_6001\tUSB Serial Port (COM3)";

    public static string Board(string port)
    {
        return "USB\\VID_1A86&PID_7523\tUSB-SERIAL CH340 (" + port + ")";
    }

    // The devices that the WMI stand-in finds, one "PNPDeviceID<tab>Name" a line.
    public void Devices(params string[] lines)
    {
        File.WriteAllLines(Path.Combine(Dir, "Win32_PnPEntity.txt"), lines);
    }

    // What the updater needs beside the board: esptool.exe from the stand-in, firmware.bin and littlefs.bin.
    public void UpdaterFiles()
    {
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "esptool.exe"), "esptool.exe");
        Process.Start("chmod", "+x esptool.exe").WaitForExit();
        File.WriteAllBytes("firmware.bin", new byte[] { 1, 2, 3 });
        File.WriteAllBytes("littlefs.bin", new byte[] { 4, 5 });
    }

    // Plugs in a board stand-in: a pty linked as the port's name.
    public void Plug(string port)
    {
        boards.Add(Process.Start("socat", "pty,link=" + port + ",rawer pty,link=" + port + ".board,rawer"));
        for (int i = 0; i < 100 && !File.Exists(port); i++)
            Thread.Sleep(50);
    }

    public object Run(string program, string input)
    {
        TextReader oldIn = Console.In;
        TextWriter oldOut = Console.Out;
        Console.SetIn(new StringReader(input));
        Console.SetOut(Output);
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        timer.Interval = 100;
        timer.Tick += CloseBoxes;
        timer.Start();
        try
        {
            return Assembly.Load(program).EntryPoint.Invoke(null, null);
        }
        finally
        {
            timer.Dispose();
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
        }
    }

    void CloseBoxes(object sender, EventArgs e)
    {
        List<Form> boxes = new List<Form>();
        foreach (Form form in Application.OpenForms)
            boxes.Add(form);
        foreach (Form box in boxes)
        {
            FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (text == null) continue;
            Captions.Add(box.Text);
            Boxes.Add((string)text.GetValue(box));
            box.Close();
        }
    }

    public void Dispose()
    {
        foreach (Process board in boards)
        {
            board.Kill();
            board.WaitForExit();
        }
        Environment.CurrentDirectory = home;
        Directory.Delete(Dir, true);
    }
}
