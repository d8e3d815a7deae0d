// Stands in for a Modbus TCP slave, the device ModbusTCPMaster talks to (default port 15020).
// Coils, discrete inputs, holding and input registers at addresses 0-999 in memory; function codes
// 1, 2, 3, 4, 5, 6, 15 and 16; exception 2 for an address past the tables, 1 for another function.
// Discrete input n reads n % 2 and input register n reads n * 10; coils and holding registers start at 0.
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Devices
{
    static class ModbusSlave
    {
        const int Size = 1000;
        static readonly bool[] coils = new bool[Size], inputs = new bool[Size];
        static readonly ushort[] holding = new ushort[Size], inputRegs = new ushort[Size];

        [ModuleInitializer]
        internal static void Register() => Program.Devices["modbus"] = (15020, Serve);

        static void Serve(int port)
        {
            for (int i = 0; i < Size; i++) { inputs[i] = i % 2 == 1; inputRegs[i] = (ushort)(i * 10); }
            Program.Listen(port, Session);
        }

        static void Session(TcpClient client)
        {
            using (client)
            {
                var s = client.GetStream();
                byte[] head = new byte[7];
                try
                {
                    while (true)
                    {
                        s.ReadExactly(head, 0, 7);
                        byte[] pdu = new byte[(head[4] << 8 | head[5]) - 1];
                        s.ReadExactly(pdu, 0, pdu.Length);
                        Console.WriteLine($"modbus <- unit {head[6]}: {BitConverter.ToString(pdu)}");
                        byte[] reply;
                        lock (holding) reply = Answer(pdu);
                        byte[] frame = new byte[7 + reply.Length];
                        Array.Copy(head, frame, 4);
                        frame[4] = (byte)((reply.Length + 1) >> 8);
                        frame[5] = (byte)(reply.Length + 1);
                        frame[6] = head[6];
                        reply.CopyTo(frame, 7);
                        s.Write(frame);
                    }
                }
                catch (IOException) { }
            }
        }

        static byte[] Answer(byte[] pdu)
        {
            byte fc = pdu[0];
            int addr = pdu[1] << 8 | pdu[2], n = pdu[3] << 8 | pdu[4];
            if (fc is not (1 or 2 or 3 or 4 or 5 or 6 or 15 or 16)) return [(byte)(fc | 0x80), 1];
            // Only the table range is checked here; the Modbus protocol also gives exception 3 for
            // a quantity of zero or above its limits (2000 bits or 125 registers to read, 1968
            // bits or 123 registers to write).
            if (addr + (fc is 5 or 6 ? 1 : n) > Size) return [(byte)(fc | 0x80), 2];
            byte[] r;
            switch (fc)
            {
                case 1: case 2:
                    bool[] bits = fc == 1 ? coils : inputs;
                    r = new byte[2 + (n + 7) / 8];
                    for (int i = 0; i < n; i++) if (bits[addr + i]) r[2 + i / 8] |= (byte)(1 << i % 8);
                    break;
                case 3: case 4:
                    ushort[] regs = fc == 3 ? holding : inputRegs;
                    r = new byte[2 + 2 * n];
                    for (int i = 0; i < n; i++) { r[2 + 2 * i] = (byte)(regs[addr + i] >> 8); r[3 + 2 * i] = (byte)regs[addr + i]; }
                    break;
                // Values other than 0xFF00 and 0x0000 switch the coil off here; the protocol
                // answers them with exception 3.
                case 5: coils[addr] = n == 0xFF00; return pdu;
                case 6: holding[addr] = (ushort)n; return pdu;
                case 15:
                    for (int i = 0; i < n; i++) coils[addr + i] = (pdu[6 + i / 8] >> i % 8 & 1) != 0;
                    return pdu[..5];
                default:
                    for (int i = 0; i < n; i++) holding[addr + i] = (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]);
                    return pdu[..5];
            }
            r[0] = fc;
            r[1] = (byte)(r.Length - 2);
            return r;
        }
    }
}
