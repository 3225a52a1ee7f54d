// Stand-in for the SG board (position counter and line trigger): no board is attached here, so
// this program serves the board side of the stand-in serial line the way UTSG expects the board to.
// Usage: mono SGBoard.exe BOARD_SIDE [FAN_SPEED ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DRAVALIN.Stubs
{
    /// <summary>
    /// Reads the line named by the first argument and buffers bytes until an eight-byte frame or a
    /// carriage-return-ended text is in. A write stores the value under its command byte and acks;
    /// a read sends the stored value, zero if unset, then the ack; "status" sends the other
    /// arguments joined by spaces. Anything else gets no reply.
    /// </summary>
    static class Program
    {
        const byte SG_START = 0xAA, SG_END = 0x55, SG_WRITE = 0x60, SG_READ = 0x70, SG_CLEARALL = 0x8A, SG_ACK = 0x20;

        static int Main(string[] args)
        {
            // Values kept under their command byte until SG_CLEARALL.
            Dictionary<byte, int> values = new Dictionary<byte, int>();
            byte[] status = Encoding.ASCII.GetBytes(string.Join(" ", args, 1, args.Length - 1) + "\r\n");
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[256];
            using (FileStream line = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
            {
                int count;
                while ((count = line.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                        pending.Add(buffer[i]);
                    while (pending.Count > 0)
                    {
                        byte[] reply = null;
                        if (pending[0] == SG_START)
                        {
                            // A frame: AA, RW, command, 4 value bytes most significant first, 55.
                            if (pending.Count < 8)
                                break;
                            byte rw = pending[1], command = pending[2];
                            int value = (pending[3] << 24) | (pending[4] << 16) | (pending[5] << 8) | pending[6];
                            bool framed = pending[7] == SG_END;
                            pending.RemoveRange(0, 8);
                            if (!framed)
                                continue;
                            if (rw == SG_WRITE)
                            {
                                values[command] = value;
                                reply = new byte[] { SG_ACK };
                            }
                            else if (rw == SG_READ)
                            {
                                values.TryGetValue(command, out value);
                                reply = new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value, SG_ACK };
                            }
                            else if (rw == SG_CLEARALL && command == SG_CLEARALL)
                            {
                                values.Clear();
                                reply = new byte[] { SG_ACK };
                            }
                        }
                        else
                        {
                            // Text: a command ended by "\r"; only "status" is answered.
                            int end = pending.IndexOf((byte)'\r');
                            if (end < 0)
                                break;
                            string text = Encoding.ASCII.GetString(pending.GetRange(0, end).ToArray());
                            pending.RemoveRange(0, end + 1);
                            if (text == "status")
                                reply = status;
                        }
                        if (reply != null)
                        {
                            line.Write(reply, 0, reply.Length);
                            line.Flush();
                        }
                    }
                }
            }
            return 0;
        }
    }
}
