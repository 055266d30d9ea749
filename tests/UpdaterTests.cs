/*
 * Checks the Updater program through Bench by its exit code, message boxes, console output and the
 * .flash file written beside each port file. The tests cover a missing esptool, a single board, a
 * choice among several boards, waiting for a board and a failing flash step.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

public class UpdaterTests
{
    [Fact]
    public void StopsWithoutEsptool()
    {
        using (Bench bench = new Bench())
        {
            Assert.Equal(1, bench.Run("Updater", ""));
            Assert.StartsWith("Не найден файл esptool.exe.", bench.Boxes[0]);
            Assert.Equal("Обновление устройства", bench.Captions[0]);
        }
    }

    [Fact]
    public void FlashesTheOneBoard()
    {
        using (Bench bench = new Bench())
        {
            bench.UpdaterFiles();
            bench.Devices(Bench.Ftdi, Bench.Board("COM5"));
            File.WriteAllText("COM5", "");
            Assert.Equal(0, bench.Run("Updater", ""));
            Assert.StartsWith("Обновление завершено!", bench.Boxes[0]);
            byte[] flash = File.ReadAllBytes("COM5.flash");
            // 0x910000 plus the two-byte image placed there gives 0x910002. The gap from 0xE000 up
            // to 0x10000 must read 0xFF, and the three-byte image starts at 0x10000.
            Assert.Equal(0x910002, flash.Length);
            for (int i = 0xE000; i < 0x10000; i++)
                Assert.Equal(0xFF, flash[i]);
            Assert.Equal(new byte[] { 1, 2, 3 }, new ArraySegment<byte>(flash, 0x10000, 3));
            Assert.Equal(new byte[] { 4, 5 }, new ArraySegment<byte>(flash, 0x910000, 2));
        }
    }

    [Fact]
    public void AsksWhichOfSeveralBoards()
    {
        using (Bench bench = new Bench())
        {
            bench.UpdaterFiles();
            bench.Devices(Bench.Board("COM5"), Bench.Board("COM12"));
            File.WriteAllText("COM5", "");
            File.WriteAllText("COM12", "");
            // Input "2\n" picks the second listed board, COM12.
            Assert.Equal(0, bench.Run("Updater", "2\n"));
            Assert.Contains("  2. COM12", bench.Output.ToString());
            Assert.True(File.Exists("COM12.flash"));
            Assert.False(File.Exists("COM5.flash"));

            // Removing COM12.flash first means a stale file can't hide a write in the failing run.
            File.Delete("COM12.flash");
            // Choice 3 is beyond the two listed boards, so the run exits with 1 and flashes
            // nothing.
            Assert.Equal(1, bench.Run("Updater", "3\n"));
            Assert.False(File.Exists("COM5.flash") || File.Exists("COM12.flash"));
        }
    }

    [Fact]
    public void WaitsForABoard()
    {
        using (Bench bench = new Bench())
        {
            bench.UpdaterFiles();
            File.WriteAllText("COM5", "");
            // The board appears only after about a second, so Run must keep waiting, printing the
            // not-found line meanwhile.
            Thread plug = new Thread(() =>
            {
                Thread.Sleep(1000);
                bench.Devices(Bench.Board("COM5"));
            });
            plug.Start();
            Assert.Equal(0, bench.Run("Updater", ""));
            Assert.Contains("Устройство не найдено.", bench.Output.ToString());
            Assert.True(File.Exists("COM5.flash"));
        }
    }

    [Fact]
    public void StopsWhenEsptoolFails()
    {
        using (Bench bench = new Bench())
        {
            bench.UpdaterFiles();
            // No COM5 file is created here, and the run must stop before step 2 without writing
            // COM5.flash.
            bench.Devices(Bench.Board("COM5"));
            Assert.Equal(1, bench.Run("Updater", ""));
            Assert.StartsWith("Ошибка при обновлении.", bench.Boxes[0]);
            Assert.DoesNotContain("Шаг 2 из 2", bench.Output.ToString());
            Assert.False(File.Exists("COM5.flash"));
        }
    }
}
