// Stands in for the LLRP toolkit library: a client that speaks LLRP 1.0.1 binary over TCP (port
// 5084), with the calls src/Program.cs makes. LLRPWriter and LLRPFrame are shared with the reader
// stand-in in stubs/Reader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Org.LLRP.LTK.LLRPV1
{
    public class LLRPClient
    {
        public const int Port = 5084;

        // Value bytes of the TV parameters, by type (LLRP 1.0.1).
        private static readonly int[] TvLength = { 0, 2, 8, 8, 8, 8, 1, 2, 2, 4, 2, 2, 2, 12, 2, 2, 4, 2, 4 };

        private TcpClient _tcp;
        private NetworkStream _stream;
        private uint _messageID;
        // Body of each response received, by the message ID it answers; locked while used.
        private readonly Dictionary<uint, byte[]> _responses = new Dictionary<uint, byte[]>();

        public event delegateRoAccessReport OnRoAccessReportReceived;

        public bool Open(string ip, int timeout, out ENUM_ConnectionAttemptStatusType status)
        {
            status = ENUM_ConnectionAttemptStatusType.Failed_Reason_Other_Than_A_Connection_Already_Exists;
            _tcp = new TcpClient();
            try
            {
                if (_tcp.ConnectAsync(ip, Port).Wait(timeout))
                {
                    _stream = _tcp.GetStream();
                    _tcp.ReceiveTimeout = timeout;
                    byte[] body = LLRPFrame.Read(_stream, out int type, out _);
                    _tcp.ReceiveTimeout = 0;
                    // body holds ReaderEventNotificationData; its events follow its 4-byte header.
                    if (type == LLRPFrame.READER_EVENT_NOTIFICATION)
                        foreach (var p in Params(body, 4, LLRPFrame.U16(body, 2)))
                            if (!p.tv && p.type == 256)
                                status = (ENUM_ConnectionAttemptStatusType)LLRPFrame.U16(body, p.pos + 4);
                }
            }
            catch (Exception)
            {
                // Refused or cut: the status stays a failure.
            }
            if (status != ENUM_ConnectionAttemptStatusType.Success)
            {
                _tcp.Close();
                return false;
            }
            new Thread(Receive) { IsBackground = true }.Start();
            return true;
        }

        public void Close()
        {
            Transact(LLRPFrame.CLOSE_CONNECTION, new byte[0], out _, 3000);
            _tcp.Close();
        }

        /// <summary>
        /// In this stub ADD_ROSPEC and the three calls after it return nothing and drop the
        /// reader's response. In the toolkit each of them returns its response message, such as
        /// MSG_ADD_ROSPEC_RESPONSE.
        /// </summary>
        public void ADD_ROSPEC(MSG_ADD_ROSPEC msg, out MSG_ERROR_MESSAGE msg_err, int time_out)
        {
            Transact(LLRPFrame.ADD_ROSPEC, Encode(msg.ROSpec), out msg_err, time_out);
        }

        public void DELETE_ROSPEC(MSG_DELETE_ROSPEC msg, out MSG_ERROR_MESSAGE msg_err, int time_out)
        {
            Transact(LLRPFrame.DELETE_ROSPEC, new LLRPWriter().U32(msg.ROSpecID).ToArray(), out msg_err, time_out);
        }

        public void ENABLE_ROSPEC(MSG_ENABLE_ROSPEC msg, out MSG_ERROR_MESSAGE msg_err, int time_out)
        {
            Transact(LLRPFrame.ENABLE_ROSPEC, new LLRPWriter().U32(msg.ROSpecID).ToArray(), out msg_err, time_out);
        }

        public void START_ROSPEC(MSG_START_ROSPEC msg, out MSG_ERROR_MESSAGE msg_err, int time_out)
        {
            Transact(LLRPFrame.START_ROSPEC, new LLRPWriter().U32(msg.ROSpecID).ToArray(), out msg_err, time_out);
        }

        /// <summary>Sends a request and waits up to time_out ms for the message that answers it.</summary>
        private void Transact(int type, byte[] body, out MSG_ERROR_MESSAGE msg_err, int time_out)
        {
            // The msg_err this stub gives is an empty MSG_ERROR_MESSAGE. It is set whenever the
            // answer's StatusCode is not 0, and it stays null when nothing arrives within
            // time_out. The toolkit's MSG_ERROR_MESSAGE instead carries the reader's LLRPStatus,
            // with its code and description.
            byte[] answer = null;
            lock (_responses)
            {
                uint id = ++_messageID;
                LLRPFrame.Write(_stream, type, id, body);
                while (!_responses.Remove(id, out answer))
                    if (!Monitor.Wait(_responses, time_out))
                        break;
            }
            // Responses and ERROR_MESSAGE begin with LLRPStatus: a StatusCode other than 0 is an error.
            msg_err = answer != null && LLRPFrame.U16(answer, 4) != 0 ? new MSG_ERROR_MESSAGE() : null;
        }

        private void Receive()
        {
            try
            {
                while (true)
                {
                    byte[] body = LLRPFrame.Read(_stream, out int type, out uint id);
                    if (type == LLRPFrame.RO_ACCESS_REPORT)
                    {
                        OnRoAccessReportReceived?.Invoke(DecodeReport(body));
                        continue;
                    }
                    lock (_responses)
                    {
                        _responses[id] = body;
                        Monitor.PulseAll(_responses);
                    }
                }
            }
            catch (Exception)
            {
                // The connection is closed.
            }
        }

        /// <summary>
        /// Only TagReportData parameters are read, and from each only the EPC and the antenna ID.
        /// The toolkit's decoder fills the other report fields too, such as PeakRSSI and the
        /// timestamps, which this stub skips by their lengths.
        /// </summary>
        private static MSG_RO_ACCESS_REPORT DecodeReport(byte[] b)
        {
            List<PARAM_TagReportData> tags = new List<PARAM_TagReportData>();
            foreach (var report in Params(b, 0, b.Length))
            {
                if (report.tv || report.type != 240)
                    continue;
                PARAM_TagReportData tag = new PARAM_TagReportData();
                // Fields other than the EPC and the antenna are skipped by their lengths.
                foreach (var p in Params(b, report.pos + 4, report.pos + report.len))
                {
                    if (p.tv && p.type == 13)
                        tag.EPCParameter.Add(new PARAM_EPC_96 { EPC = Bits(b, p.pos + 1, 96) });
                    else if (!p.tv && p.type == 241)
                        tag.EPCParameter.Add(new PARAM_EPCData { EPC = Bits(b, p.pos + 6, LLRPFrame.U16(b, p.pos + 4)) });
                    else if (p.tv && p.type == 1)
                        tag.AntennaID = new PARAM_AntennaID { AntennaID = (UInt16)LLRPFrame.U16(b, p.pos + 1) };
                }
                tags.Add(tag);
            }
            return new MSG_RO_ACCESS_REPORT { TagReportData = tags.ToArray() };
        }

        private static DataType.BitArray Bits(byte[] b, int pos, int bitCount)
        {
            return new DataType.BitArray { Bytes = b[pos..(pos + (bitCount + 7) / 8)], BitCount = bitCount };
        }

        /// <summary>The TV and TLV parameters that lie one after another in b[from..to).</summary>
        private static IEnumerable<(bool tv, int type, int pos, int len)> Params(byte[] b, int from, int to)
        {
            for (int pos = from; pos < to;)
            {
                bool tv = (b[pos] & 0x80) != 0;
                int type = tv ? b[pos] & 0x7F : LLRPFrame.U16(b, pos) & 0x3FF;
                int len = tv ? 1 + TvLength[type] : LLRPFrame.U16(b, pos + 2);
                yield return (tv, type, pos, len);
                pos += len;
            }
        }

        private static byte[] Encode(PARAM_ROSpec r)
        {
            LLRPWriter w = new LLRPWriter();
            w.Param(177, () =>
            {
                w.U32(r.ROSpecID).U8(r.Priority).U8((int)r.CurrentState);
                w.Param(178, () =>
                {
                    PARAM_ROSpecStartTrigger start = r.ROBoundarySpec.ROSpecStartTrigger;
                    w.Param(179, () => { w.U8((int)start.ROSpecStartTriggerType); Encode(w, start.GPITriggerValue); });
                    PARAM_ROSpecStopTrigger stop = r.ROBoundarySpec.ROSpecStopTrigger;
                    // 0: the DurationTriggerValue, which Program.cs leaves unset.
                    w.Param(182, () => { w.U8((int)stop.ROSpecStopTriggerType).U32(0); Encode(w, stop.GPITriggerValue); });
                });
                foreach (PARAM_AISpec ai in r.SpecParameter)
                {
                    w.Param(183, () =>
                    {
                        w.U16(ai.AntennaIDs.Count);
                        foreach (UInt16 antenna in ai.AntennaIDs)
                            w.U16(antenna);
                        // 0: the DurationTrigger, which Program.cs leaves unset.
                        w.Param(184, () => w.U8((int)ai.AISpecStopTrigger.AISpecStopTriggerType).U32(0));
                        foreach (PARAM_InventoryParameterSpec spec in ai.InventoryParameterSpec)
                            w.Param(186, () => w.U16(spec.InventoryParameterSpecID).U8((int)spec.ProtocolID));
                    });
                }
                PARAM_ROReportSpec report = r.ROReportSpec;
                PARAM_TagReportContentSelector c = report.TagReportContentSelector;
                bool[] enabled = { c.EnableROSpecID, c.EnableSpecIndex, c.EnableInventoryParameterSpecID, c.EnableAntennaID,
                    c.EnableChannelIndex, c.EnablePeakRSSI, c.EnableFirstSeenTimestamp, c.EnableLastSeenTimestamp,
                    c.EnableTagSeenCount, c.EnableAccessSpecID };
                int flags = 0;
                for (int i = 0; i < enabled.Length; i++)
                    if (enabled[i])
                        flags |= 0x8000 >> i;
                w.Param(237, () => { w.U8((int)report.ROReportTrigger).U16(report.N); w.Param(238, () => w.U16(flags)); });
            });
            return w.ToArray();
        }

        private static void Encode(LLRPWriter w, PARAM_GPITriggerValue g)
        {
            if (g != null)
                w.Param(181, () => w.U16(g.GPIPortNum).U8(g.GPIEvent ? 0x80 : 0).U32(g.Timeout));
        }
    }

    /// <summary>Builds the body of an LLRP message, big-endian.</summary>
    public class LLRPWriter
    {
        private readonly MemoryStream _s = new MemoryStream();

        public LLRPWriter U8(int v) { _s.WriteByte((byte)v); return this; }

        public LLRPWriter U16(int v) { return U8(v >> 8).U8(v); }

        public LLRPWriter U32(uint v) { return U16((int)(v >> 16)).U16((int)v); }

        public LLRPWriter Bytes(byte[] b) { _s.Write(b); return this; }

        /// <summary>Writes a TLV parameter: its header, what content writes, then its length.</summary>
        public void Param(int type, Action content)
        {
            int start = (int)_s.Length;
            U16(type).U16(0);
            content();
            int len = (int)_s.Length - start;
            byte[] buffer = _s.GetBuffer();
            buffer[start + 2] = (byte)(len >> 8);
            buffer[start + 3] = (byte)len;
        }

        public byte[] ToArray() { return _s.ToArray(); }
    }

    /// <summary>Reads and writes whole LLRP messages: the 10-byte header, then the body.</summary>
    public static class LLRPFrame
    {
        public const int CLOSE_CONNECTION_RESPONSE = 4, CLOSE_CONNECTION = 14, ADD_ROSPEC = 20, DELETE_ROSPEC = 21,
            START_ROSPEC = 22, ENABLE_ROSPEC = 24, RO_ACCESS_REPORT = 61, READER_EVENT_NOTIFICATION = 63, ERROR_MESSAGE = 100;

        public static void Write(Stream s, int type, uint id, byte[] body)
        {
            s.Write(new LLRPWriter().U16(0x0400 | type).U32((uint)(10 + body.Length)).U32(id).Bytes(body).ToArray());
        }

        public static byte[] Read(Stream s, out int type, out uint id)
        {
            byte[] header = new byte[10];
            s.ReadExactly(header);
            type = U16(header, 0) & 0x3FF;
            id = (uint)(U16(header, 6) << 16 | U16(header, 8));
            byte[] body = new byte[(U16(header, 2) << 16 | U16(header, 4)) - 10];
            s.ReadExactly(body);
            return body;
        }

        public static int U16(byte[] b, int pos) { return b[pos] << 8 | b[pos + 1]; }
    }
}
