// A plain stand-in for an LLRP RFID reader, a device these machines lack. It listens on 127.0.0.1
// port 5084 and, on each START_ROSPEC, reports the tags of a file: one a line, EPC-in-hex[;antenna].
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Org.LLRP.LTK.LLRPV1;

namespace Reader
{
    public static class ReaderStandIn
    {
        // The requests answered, with the type of their response.
        private static readonly Dictionary<int, (string name, int response)> Answered = new Dictionary<int, (string, int)>
        {
            { LLRPFrame.ADD_ROSPEC, ("ADD_ROSPEC", 30) },
            { LLRPFrame.DELETE_ROSPEC, ("DELETE_ROSPEC", 31) },
            { LLRPFrame.START_ROSPEC, ("START_ROSPEC", 32) },
            { LLRPFrame.ENABLE_ROSPEC, ("ENABLE_ROSPEC", 34) },
            { LLRPFrame.CLOSE_CONNECTION, ("CLOSE_CONNECTION", LLRPFrame.CLOSE_CONNECTION_RESPONSE) }
        };

        public static void Main(string[] args)
        {
            Start(args[0]);
            Console.WriteLine("reader stand-in listening on 127.0.0.1:" + LLRPClient.Port + ", tags from " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts listening; each connection is served on a thread of its own until Stop.</summary>
        public static TcpListener Start(string tagFile)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, LLRPClient.Port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client, tagFile)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // The listener is stopped.
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(TcpClient client, string tagFile)
        {
            using (client)
            {
                NetworkStream s = client.GetStream();
                LLRPWriter w = new LLRPWriter();
                ulong now = (ulong)(DateTime.UtcNow - DateTime.UnixEpoch).Ticks / 10;
                w.Param(246, () =>
                {
                    w.Param(128, () => w.U32((uint)(now >> 32)).U32((uint)now));
                    w.Param(256, () => w.U16((int)ENUM_ConnectionAttemptStatusType.Success));
                });
                LLRPFrame.Write(s, LLRPFrame.READER_EVENT_NOTIFICATION, 0, w.ToArray());
                int type = 0;
                while (type != LLRPFrame.CLOSE_CONNECTION)
                {
                    LLRPFrame.Read(s, out type, out uint id);
                    if (!Answered.TryGetValue(type, out var answer))
                    {
                        Console.WriteLine("message type " + type + " (id " + id + "): answered with ERROR_MESSAGE");
                        LLRPFrame.Write(s, LLRPFrame.ERROR_MESSAGE, id, Status(109, "unsupported message"));
                        continue;
                    }
                    Console.WriteLine(answer.name + " (id " + id + ")");
                    // Every request it knows gets StatusCode 0 whatever its body holds, so a
                    // ROSpec is never checked. An LLRP reader answers an invalid ROSpec with an
                    // error status.
                    LLRPFrame.Write(s, answer.response, id, Status(0, ""));
                    // The report is sent once, right after this response and with message ID 0. It
                    // does not follow the ROSpec's report and stop triggers as it would on a
                    // reader.
                    if (type == LLRPFrame.START_ROSPEC)
                        LLRPFrame.Write(s, LLRPFrame.RO_ACCESS_REPORT, 0, Report(tagFile));
                }
            }
        }

        private static byte[] Status(int code, string description)
        {
            LLRPWriter w = new LLRPWriter();
            byte[] text = System.Text.Encoding.UTF8.GetBytes(description);
            w.Param(287, () => w.U16(code).U16(text.Length).Bytes(text));
            return w.ToArray();
        }

        /// <summary>One TagReportData a line: 24 hex digits as EPC-96, others as EPCData.</summary>
        private static byte[] Report(string tagFile)
        {
            LLRPWriter w = new LLRPWriter();
            foreach (string line in File.ReadAllLines(tagFile))
            {
                string[] fields = line.Trim().Split(';');
                string hex = fields[0];
                if (hex.Length == 0)
                    continue;
                byte[] epc = Convert.FromHexString(hex.Length % 2 == 0 ? hex : hex + "0");
                w.Param(240, () =>
                {
                    if (hex.Length == 24)
                        w.U8(0x80 | 13).Bytes(epc);
                    else
                        w.Param(241, () => w.U16(hex.Length * 4).Bytes(epc));
                    if (fields.Length > 1)
                        w.U8(0x80 | 1).U16(int.Parse(fields[1]));
                });
            }
            return w.ToArray();
        }
    }
}
