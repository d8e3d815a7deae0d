// Stands in for the serial 1-Wire adapter with DS18B20 sensors that OneWire talks to, over TCP or,
// through socat, a serial line (default port 15022). Sensors: ROM 28a2d3c40500001f at 25.0625 °C and
// ROM 28b1e4f50600002e at -10.125 °C. Command mode (0xE3): 0xC1 resets the line and answers 0xCD
// (presence), a configuration byte is answered with bit 0 cleared (0x39 -> 0x38), 0xE1 goes to data
// mode. Data mode: after 0x55 (match ROM) each byte is answered with what the line reads back: the ROM
// and function bytes as sent, and after 0xBE the 0xFF read slots bring the scratchpad (temperature as
// a 12-bit value in 1/16 °C, low byte first); 0x44 converts the temperature into the scratchpad. A ROM
// no sensor carries gets only its ROM bytes back. A send that gets no byte otherwise (a lone mode
// switch) is answered with its last byte, so the one read 006 makes after each send returns at once.
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Devices
{
    static class OneWireAdapter
    {
        sealed class Sensor
        {
            public double Temp;
            public byte[] Scratch = [0x50, 0x05, 0x4B, 0x46, 0x7F, 0xFF, 0x0C, 0x10, 0]; // 85 °C at power-up
        }

        static readonly Dictionary<string, Sensor> sensors = new()
        {
            ["28a2d3c40500001f"] = new Sensor { Temp = 25.0625 },
            ["28b1e4f50600002e"] = new Sensor { Temp = -10.125 },
        };

        [ModuleInitializer]
        internal static void Register() => Program.Devices["onewire"] = (15022, Serve);

        static void Serve(int port)
        {
            Program.Listen(port, Session);
        }

        static void Session(TcpClient client)
        {
            bool data = false;
            int rom = -1, fn = -1, slot = 0;
            string id = "";
            Sensor sel = null;
            using (client)
            {
                var s = client.GetStream();
                byte[] rx = new byte[256];
                int n;
                try
                {
                    while ((n = s.Read(rx)) > 0)
                    {
                        Console.WriteLine("onewire <- " + BitConverter.ToString(rx, 0, n));
                        var tx = new List<byte>();
                        lock (sensors)
                            foreach (byte b in rx[..n])
                            {
                                if (b == 0xE3) data = false;
                                else if (!data && b == 0xE1) data = true;
                                else if (!data && b == 0xC1) { tx.Add(0xCD); rom = fn = -1; sel = null; }
                                else if (!data) tx.Add((byte)(b & 0xFE));
                                else if (rom < 0) rom = b == 0x55 ? 0 : -1;
                                else if (rom < 8)
                                {
                                    tx.Add(b);
                                    id = (rom++ == 0 ? "" : id) + b.ToString("x2");
                                    if (rom == 8) sel = sensors.GetValueOrDefault(id);
                                }
                                else if (sel == null) { }
                                else if (fn < 0)
                                {
                                    tx.Add(b);
                                    fn = b;
                                    slot = 0;
                                    if (b == 0x44) Convert(sel);
                                }
                                else tx.Add(fn == 0xBE && slot < 9 ? sel.Scratch[slot++] : b);
                            }
                        if (tx.Count == 0) tx.Add(rx[n - 1]);
                        s.Write(tx.ToArray());
                    }
                }
                catch (IOException) { }
            }
        }

        static void Convert(Sensor sensor)
        {
            short raw = (short)Math.Round(sensor.Temp * 16);
            sensor.Scratch[0] = (byte)raw;
            sensor.Scratch[1] = (byte)(raw >> 8);
            byte crc = 0; // Dallas CRC-8 of bytes 0-7
            for (int i = 0; i < 8; i++)
                for (int b = 0, v = sensor.Scratch[i]; b < 8; b++, v >>= 1)
                    crc = (byte)(((crc ^ v) & 1) != 0 ? (crc >> 1) ^ 0x8C : crc >> 1);
            sensor.Scratch[8] = crc;
        }
    }
}
