/*
 * Checks that three files are present, picks a serial port, then runs esptool twice in a fixed
 * order: first an erase of one flash region, then a write of the firmware and littlefs images at
 * two offsets. Each step must succeed before the next one starts. Any failure or cancellation
 * shows a message and makes Main return 1, while success returns 0. FindCh340Ports is used both
 * for the first check and for polling while waiting for a device to be plugged in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;

class Program
{
    /// <summary>
    /// The file names are relative, so CheckFile resolves them against the current working
    /// directory.
    /// </summary>
    const string Esptool = "esptool.exe";
    const string Firmware = "firmware.bin";
    const string Littlefs = "littlefs.bin";
    const int Baud = 460800;

    /// <summary>
    /// The outer catch turns any unexpected exception into an error box and exit code 1 instead of
    /// an unhandled crash.
    /// </summary>
    static int Main()
    {
        try
        {
            Console.Title = "Обновление устройства";

            // Short-circuit evaluation stops at the first missing file, so at most one message box
            // appears.
            if (!CheckFile(Esptool) || !CheckFile(Firmware) || !CheckFile(Littlefs))
                return 1;

            string port = GetPort();
            if (port == null) return 1;

            // The erase always runs before the write. If it fails, the write is never attempted.
            if (!RunEsptool(port, "erase_region 0xE000 0x2000",
                            "Шаг 1 из 2: очистка указателя загрузки"))
                return 1;

            if (!RunEsptool(port, "write_flash 0x10000 " + Firmware + " 0x910000 " + Littlefs,
                            "Шаг 2 из 2: запись прошивки (не отключайте устройство!)"))
                return 1;

            MessageBox.Show("Обновление завершено!\nУстройство перезагрузилось и готово к работе.",
                            "Обновление устройства", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка: " + ex.Message, "Обновление устройства",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    static bool CheckFile(string name)
    {
        if (File.Exists(name)) return true;
        MessageBox.Show("Не найден файл " + name + ".\nОн должен лежать рядом с программой.",
                        "Обновление устройства", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return false;
    }

    /// <summary>
    /// Returns a port name, or null when the user cancels or gives an invalid choice.
    /// </summary>
    static string GetPort()
    {
        List<string> ports = FindCh340Ports();
        if (ports.Count == 1)
        {
            Console.WriteLine("Устройство найдено на порту " + ports[0]);
            Thread.Sleep(500);
            return ports[0];
        }
        if (ports.Count > 1)
        {
            Console.WriteLine("Найдено несколько устройств:");
            for (int i = 0; i < ports.Count; i++)
                Console.WriteLine("  " + (i + 1) + ". " + ports[i]);
            Console.Write("Введите номер (1-" + ports.Count + "): ");
            string line = Console.ReadLine();
            int n;
            // With three ports, input "2" returns ports[1]. Input "0", "4" or non-numeric text
            // returns null with no retry, and Main exits with 1.
            if (int.TryParse(line, out n) && n >= 1 && n <= ports.Count)
                return ports[n - 1];
            return null;
        }

        Console.WriteLine("Устройство не найдено.");
        Console.WriteLine("Подключите устройство кабелем USB. Я определю его сам.");
        Console.WriteLine("(Esc — отмена)");
        while (true)
        {
            // Checking KeyAvailable first keeps ReadKey from blocking, so polling continues until
            // a key is actually pressed.
            if (Console.KeyAvailable && Console.ReadKey(true).Key == ConsoleKey.Escape)
            {
                Console.WriteLine("Отменено.");
                return null;
            }
            List<string> found = FindCh340Ports();
            if (found.Count > 0)
            {
                Console.WriteLine("Устройство обнаружено на порту " + found[0]);
                Thread.Sleep(500);
                // If several ports appear in the same poll, the first is taken without asking the
                // user.
                return found[0];
            }
            Thread.Sleep(400);
        }
    }

    // Только чипы CH340 (VID_1A86) с портом COM
    static List<string> FindCh340Ports()
    {
        List<string> result = new List<string>();
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
            "SELECT Name FROM Win32_PnPEntity WHERE PNPDeviceID LIKE '%VID_1A86%' AND Name LIKE '%(COM%'"))
        using (ManagementObjectCollection objects = searcher.Get())
        foreach (ManagementObject obj in objects)
        {
            string name = obj["Name"].ToString();
            // Takes the digits right after the first "COM" in the name, so "USB-SERIAL CH340
            // (COM12)" yields "COM12". A name with no digits after "COM" adds nothing.
            int i = name.IndexOf("COM");
            if (i < 0) continue;
            int j = i + 3;
            string num = "";
            while (j < name.Length && char.IsDigit(name[j]))
            {
                num += name[j];
                j++;
            }
            // The Contains check keeps a port listed only once, even if several entries report it.
            if (num.Length > 0 && !result.Contains("COM" + num))
                result.Add("COM" + num);
        }
        return result;
    }

    static bool RunEsptool(string port, string args, string title)
    {
        Console.WriteLine();
        Console.WriteLine("=== " + title + " ===");
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = Esptool;
        // For port COM5, the erase step builds "--chip esp32 --port COM5 --baud 460800
        // erase_region 0xE000 0x2000".
        psi.Arguments = "--chip esp32 --port " + port + " --baud " + Baud + " " + args;
        // Without shell execute and with no redirection, esptool writes its progress into this
        // same console.
        psi.UseShellExecute = false;
        try
        {
            Process p = Process.Start(psi);
            // Waits with no timeout. Only exit code 0 counts as success, and any other code shows
            // the troubleshooting text and a warning box.
            p.WaitForExit();
            if (p.ExitCode == 0)
            {
                Console.WriteLine("=== Готово ===");
                return true;
            }
            Console.WriteLine();
            Console.WriteLine("Не удалось выполнить шаг. Возможные причины:");
            Console.WriteLine(" - устройство отключилось или зависит по питанию,");
            Console.WriteLine(" - порт занят другой программой (закройте её),");
            Console.WriteLine(" - плохой или слишком длинный USB-кабель.");
            Console.WriteLine("Отключите и снова подключите USB, затем запустите программу ещё раз.");
            MessageBox.Show("Ошибка при обновлении.\nОтключите USB, подключите снова и запустите программу ещё раз.",
                            "Обновление устройства", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Не удалось запустить esptool: " + ex.Message,
                            "Обновление устройства", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
}
