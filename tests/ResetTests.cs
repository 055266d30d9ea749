/*
 * Checks the Reset program through Bench: each test lists fake devices, optionally plugs their
 * ports, runs Reset with empty input and reads the message boxes it shows. The pulse test also
 * checks a log of RTS line changes.
 */
using System;
using System.IO;
using Xunit;

public class ResetTests
{
    [Fact]
    public void FindsNoBoard()
    {
        using (Bench bench = new Bench())
        {
            // Not a CH340, and a CH340 whose name has no port number.
            bench.Devices(Bench.Ftdi, Bench.Board("COM"));
            bench.Run("Reset", "");
            Assert.StartsWith("Прибор не найден.", bench.Boxes[0]);
        }
    }

    [Fact]
    public void PulsesRtsOnEachBoard()
    {
        using (Bench bench = new Bench())
        {
            bench.Devices(Bench.Board("COM5"), Bench.Board("COM7"));
            bench.Plug("COM5");
            bench.Plug("COM7");
            // The log is read back by bare name below, so the assertion only finds it if the
            // working directory is bench.Dir.
            Environment.SetEnvironmentVariable("CH340_LOG", Path.Combine(bench.Dir, "ch340.log"));
            bench.Run("Reset", "");
            Assert.Equal(new string[] { "Прибор перезагружен (COM5, COM7).\nВсё готово!" }, bench.Boxes);
            string[] log = File.ReadAllLines("ch340.log");
            string com5 = log[0].Split(' ')[0];
            // Each board logs two lines, RTS 1 then RTS 0, so the second board's first entry is
            // log[2].
            string com7 = log[2].Split(' ')[0];
            Assert.NotEqual(com5, com7);
            Assert.Equal(new string[] { com5 + " RTS 1", com5 + " RTS 0", com7 + " RTS 1", com7 + " RTS 0" }, log);
        }
    }

    [Fact]
    public void ReportsAMissingPort()
    {
        using (Bench bench = new Bench())
        {
            // Unlike the pulse test, COM5 is never plugged, so the box must carry the error prefix
            // rather than the not-found one.
            bench.Devices(Bench.Board("COM5"));
            bench.Run("Reset", "");
            Assert.StartsWith("Ошибка: ", bench.Boxes[0]);
        }
    }
}
