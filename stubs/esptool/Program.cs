// Stand-in for esptool together with the board it flashes, with only what the updater calls:
// --chip C --port P --baud B, then erase_region ADDR SIZE or write_flash ADDR FILE [ADDR FILE]...
// The board on port P is there when a file named P is in the current directory; its flash memory
// is the file P.flash there.
using System;
using System.IO;

class Program
{
    static int Main(string[] args)
    {
        int i = 0;
        string port = null;
        while (i + 1 < args.Length && args[i].StartsWith("--"))
        {
            if (args[i] == "--port") port = args[i + 1];
            i += 2;
        }
        if (port == null || !File.Exists(port))
        {
            Console.WriteLine("A fatal error occurred: could not open port " + port + ".");
            return 2;
        }
        using (FileStream flash = new FileStream(port + ".flash", FileMode.OpenOrCreate))
        {
            if (args[i] == "erase_region")
            {
                byte[] ff = new byte[Convert.ToInt32(args[i + 2], 16)];
                for (int k = 0; k < ff.Length; k++)
                    ff[k] = 0xFF;
                Write(flash, args[i + 1], ff);
                Console.WriteLine("Erased " + ff.Length + " bytes at " + args[i + 1] + ".");
                return 0;
            }
            if (args[i] == "write_flash")
            {
                for (int k = i + 1; k + 1 < args.Length; k += 2)
                {
                    byte[] data = File.ReadAllBytes(args[k + 1]);
                    Write(flash, args[k], data);
                    Console.WriteLine("Wrote " + data.Length + " bytes at " + args[k] + ".");
                }
                return 0;
            }
        }
        Console.WriteLine("Unknown command: " + args[i]);
        return 2;
    }

    static void Write(FileStream flash, string address, byte[] data)
    {
        flash.Seek(Convert.ToInt64(address, 16), SeekOrigin.Begin);
        flash.Write(data, 0, data.Length);
    }
}
