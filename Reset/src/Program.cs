/*
 * Finds serial ports whose Plug and Play device ID contains VID_1A86, pulses the RTS line on each
 * one, and reports the result in a message box. Main gets the port list from FindCh340Ports and
 * opens the ports one at a time. It sorts them into ports that were pulsed and ports that refused
 * access, then shows success if any port was pulsed, or the busy list otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Threading;
using System.Windows.Forms;

class Program
{
    [STAThread]
    static void Main()
    {
        try
        {
            List<string> ports = FindCh340Ports();
            if (ports.Count == 0)
            {
                MessageBox.Show(
                    "Прибор не найден.\nПодключите прибор по USB и запустите ещё раз.",
                    "Перезагрузка Прибора",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            List<string> ok   = new List<string>();
            List<string> busy = new List<string>();

            foreach (string portName in ports)
            {
                try
                {
                    using (SerialPort port = new SerialPort(portName))
                    {
                        port.Open();
                        port.RtsEnable = true;
                        // RTS is held high for 120 ms and then dropped, giving one pulse. The 100
                        // ms wait keeps the port open for a moment after the pulse before it is
                        // closed.
                        Thread.Sleep(120);
                        port.RtsEnable = false;
                        Thread.Sleep(100);
                    }
                    ok.Add(portName);
                }
                catch (UnauthorizedAccessException)
                {
                    busy.Add(portName);
                }
            }

            if (ok.Count > 0)
            {
                MessageBox.Show(
                    "Прибор перезагружен (" + string.Join(", ", ok.ToArray()) + ").\nВсё готово!",
                    "Перезагрузка прибора",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                // Reached only when every found port was busy, because other failures leave
                // through the outer catch.
                MessageBox.Show(
                    "Порт " + string.Join(", ", busy.ToArray()) + " занят другой программой.\nЗакройте её и запустите снова.",
                    "Перезагрузка прибора",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Ошибка: " + ex.Message,
                "Перезагрузка прибора",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    static List<string> FindCh340Ports()
    {
        List<string> ports = new List<string>();
        ManagementObjectSearcher searcher = new ManagementObjectSearcher(
            "SELECT Name FROM Win32_PnPEntity WHERE PNPDeviceID LIKE '%VID_1A86%' AND Name LIKE '%(COM%'");
        foreach (ManagementObject obj in searcher.Get())
        {
            string name = obj["Name"].ToString();
            // The digits after the first "COM" are collected, so "USB-SERIAL (COM12)" yields
            // "COM12"; a name with no digits after "COM" is skipped.
            int start = name.IndexOf("COM");
            if (start >= 0)
            {
                int i = start + 3;
                string num = "";
                while (i < name.Length && char.IsDigit(name[i]))
                    num += name[i++];
                // Names listed by more than one device are added once.
                if (num.Length > 0 && !ports.Contains("COM" + num))
                    ports.Add("COM" + num);
            }
        }
        return ports;
    }
}
