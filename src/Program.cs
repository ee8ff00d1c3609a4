/*
 * Reads an RFID reader over LLRP for a set time and writes each distinct tag seen to a text file,
 * logging progress to a separate file. Main takes the reader address, read time in milliseconds,
 * output file name and antenna from the command line, then builds an LLRPClientWedge, whose
 * constructor does all the work. That constructor connects, replaces ROSpec 123 on the reader,
 * enables it and keeps starting it in a loop. Meanwhile UpdateROReport collects tags from incoming
 * reports. When time runs out it disconnects and writes one line per tag. Failures at each stage
 * are written to the log rather than shown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;

namespace ValriVo
{
    class Program
    {
        private static string _ipLecteur = "127.0.0.1";
        private static int _tpsLect = 5000;
        private static string _nomFichierOut = "listeTags.txt";
        private static string _antennaID = "0";
        private static string _nomFichierLog = "log.txt";

        static void Main(string[] args)
        {
            // The log is opened in append mode, so every run adds to the same file; this writer is
            // closed before the reader is contacted, and later log writes open their own writers.
            System.IO.StreamWriter f_log = new System.IO.StreamWriter(_nomFichierLog, true, System.Text.Encoding.UTF8);

            try
            {
                f_log.Write(DateTime.Now.ToString() + " : recuperation arguments : ");
                if (args.Length > 0) { _ipLecteur = args[0]; }
                // A second argument that is not an integer is ignored, leaving the default of 5000
                // milliseconds.
                if (args.Length > 1) { try { _tpsLect = int.Parse(args[1]); } catch { } }
                if (args.Length > 2) { _nomFichierOut = args[2]; }
                if (args.Length > 3) { _antennaID = args[3]; }
                f_log.Write(_ipLecteur + " ; " + _tpsLect + " ; " + _nomFichierOut + " ; "+ _antennaID + "\r\n");
            }
            catch (Exception e)
            {
                f_log.Write("Erreur : " + e.ToString() + "\r\n");
            }
            finally
            {
                f_log.Close();
            }

            try
            {
                // The object is not kept; the constructor runs the whole read session and writes
                // the output before returning.
                new LLRPClientWedge(_ipLecteur, _tpsLect, _nomFichierOut, _antennaID);
            }
            catch (Exception e)
            {
                // A new writer is needed here because the first one was closed in the finally
                // block above.
                System.IO.StreamWriter f_log2 = new System.IO.StreamWriter(_nomFichierLog, true, System.Text.Encoding.UTF8);
                f_log2.WriteLine(DateTime.Now.ToString() + " : " + e.ToString());
                f_log2.Close();
            }
        }


        public class LLRPClientWedge
        {
            private Org.LLRP.LTK.LLRPV1.LLRPClient _reader;
            private Org.LLRP.LTK.LLRPV1.MSG_ERROR_MESSAGE _msg_err;

            private string _ipLecteur = "127.0.0.1";
            private int _tpsLect = 5000;
            private string _nomFichierOut = "listeTags.txt";
            private string _antennaID = "0";
            /// <summary>
            /// Same file name as Main's log, so both write into one log.
            /// </summary>
            private string _nomFichierLog = "log.txt";
            /// <summary>
            /// Pause in milliseconds between successive START_ROSPEC calls in the read loop.
            /// </summary>
            int _interval = 1000;
            private UInt64 _old_time;

            /// <summary>
            /// Tag IDs in first-seen order; used for de-duplication, and its indexes match those of
            /// _listeMsgs because both are appended together.
            /// </summary>
            private List<string> _listeTags;
            private ArrayList _xmlarr = new ArrayList();
            /// <summary>
            /// One entry per distinct tag: ID, antenna, and local time when first reported.
            /// </summary>
            private List<List<string>> _listeMsgs;

            public LLRPClientWedge(string ip, int tps, string nomOut, string antennaID)
            {
                _ipLecteur = ip;
                _tpsLect = tps;
                _nomFichierOut = nomOut;
                _antennaID = antennaID;
                _xmlarr = new ArrayList();
                _listeTags = new List<string>(0);
                _listeMsgs = new List<List<string>>(0);

                System.IO.StreamWriter f_log = new System.IO.StreamWriter(_nomFichierLog, true, System.Text.Encoding.UTF8);

                try
                {
                    f_log.Write(DateTime.Now.ToString() + " : ouverture lecteur : ");
                    _reader = new Org.LLRP.LTK.LLRPV1.LLRPClient();
                    Org.LLRP.LTK.LLRPV1.ENUM_ConnectionAttemptStatusType status;
                    // On failure the status is logged and the method returns before any ROSpec is
                    // sent, so no output file is written and any previous one is left as it was.
                    bool success = _reader.Open(_ipLecteur, 5000, out status);
                    if (!success || (status != Org.LLRP.LTK.LLRPV1.ENUM_ConnectionAttemptStatusType.Success))
                    {
                        f_log.Write(status.ToString() + "\r\n");
                        f_log.Close(); return;
                    }
                    f_log.Write(" ok : " + status.ToString() + "\r\n");
                    // The handler is attached before the ROSpec is added and started so that no
                    // report arriving during the loop is missed.
                    _reader.OnRoAccessReportReceived += new Org.LLRP.LTK.LLRPV1.delegateRoAccessReport(reader_OnRoAccessReportReceived);
                    // ROSpecs stay on the reader between connections: a ROSpec 123 left by an
                    // earlier run would make the add fail.
                    Delete_RoSpec();
                    Add_RoSpec();
                    Enable_RoSpec();

                    System.DateTime dateDebut = System.DateTime.Now;
                    // Runs while the current time has not passed the start plus _tpsLect; with
                    // 5000 ms and a 1000 ms _interval this gives about five or six START_ROSPEC
                    // calls.
                    while (System.DateTime.Now.CompareTo(dateDebut.AddMilliseconds(_tpsLect)) <= 0)
                    {
                        f_log.WriteLine(System.DateTime.Now.ToString() + " : acquisition de tags...");
                        f_log.Flush();
                        Start_RoSpec();
                        System.Threading.Thread.Sleep(_interval);
                    }
                    // Detaching the handler before closing means the lists are no longer changed
                    // by incoming reports while the file is written.
                    _reader.OnRoAccessReportReceived -= new Org.LLRP.LTK.LLRPV1.delegateRoAccessReport(reader_OnRoAccessReportReceived);
                    _reader.Close();
                    f_log.WriteLine(System.DateTime.Now.ToString() + " : traitement des tags et ecriture du fichier");
                    //creer fichier out
                    System.IO.StreamWriter fo = new System.IO.StreamWriter(_nomFichierOut, false, System.Text.Encoding.UTF8);

                    foreach (List<string> ls in _listeMsgs)
                    {
                        // Lists built by UpdateROReport always hold ID, antenna and time, giving
                        // lines like "ID;1;time".
                        if (ls.Count == 3)
                        { fo.WriteLine(ls[0]+";"+ls[1]+";"+ls[2]); }
                        else
                        { f_log.WriteLine(DateTime.Now.ToString() + " : tag in listeMsgs taille !3");
                        // IndexOf works here because each list is added to _listeMsgs together
                        // with its ID in _listeTags, at the same index.
                        fo.WriteLine(_listeTags[_listeMsgs.IndexOf(ls)]); }
                    }
                    fo.Flush();fo.Close();f_log.Flush();f_log.Close();
                }
                catch (Exception e) {
                    // Any exception in the session, including the ADD_ROSPEC rejection, ends up
                    // here; the output file is not written in that case.
                    f_log.WriteLine(DateTime.Now.ToString() + " : " + e.ToString());
                }
                finally
                {
                    try
                    {
                        // Close is wrapped in try because the writer may already have been closed
                        // at the early return or at the end of the normal path.
                        f_log.Close();
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Called by the LLRP client for each RO access report while the handler is attached.
            /// </summary>
            private void reader_OnRoAccessReportReceived(Org.LLRP.LTK.LLRPV1.MSG_RO_ACCESS_REPORT msg)
            {
                this.UpdateROReport(msg);
            }

            /// <summary>
            /// Builds ROSpec 123 in the Disabled state, so it only becomes runnable after
            /// Enable_RoSpec. It waits for an event on GPI port 1 to begin reading. It stops when
            /// port 1 reports false or after a timeout of 1000. A report is sent after every tag (N
            /// = 1) or at the end of the ROSpec.
            /// </summary>
            private void Add_RoSpec()
            {
                Org.LLRP.LTK.LLRPV1.MSG_ADD_ROSPEC msg = new Org.LLRP.LTK.LLRPV1.MSG_ADD_ROSPEC();

                msg.ROSpec = new Org.LLRP.LTK.LLRPV1.PARAM_ROSpec();
                msg.ROSpec.CurrentState = Org.LLRP.LTK.LLRPV1.ENUM_ROSpecState.Disabled;
                msg.ROSpec.Priority = 0;
                // This ID must match the one used by Enable_RoSpec and Start_RoSpec.
                msg.ROSpec.ROSpecID = 123;
                msg.ROSpec.ROBoundarySpec = new Org.LLRP.LTK.LLRPV1.PARAM_ROBoundarySpec();
                msg.ROSpec.ROBoundarySpec.ROSpecStartTrigger = new Org.LLRP.LTK.LLRPV1.PARAM_ROSpecStartTrigger();
                msg.ROSpec.ROBoundarySpec.ROSpecStartTrigger.ROSpecStartTriggerType = Org.LLRP.LTK.LLRPV1.ENUM_ROSpecStartTriggerType.GPI;
                msg.ROSpec.ROBoundarySpec.ROSpecStartTrigger.GPITriggerValue = new Org.LLRP.LTK.LLRPV1.PARAM_GPITriggerValue();
                msg.ROSpec.ROBoundarySpec.ROSpecStartTrigger.GPITriggerValue.GPIPortNum = 1;
                msg.ROSpec.ROBoundarySpec.ROSpecStartTrigger.GPITriggerValue.GPIEvent = true;
                msg.ROSpec.ROBoundarySpec.ROSpecStopTrigger = new Org.LLRP.LTK.LLRPV1.PARAM_ROSpecStopTrigger();
                msg.ROSpec.ROBoundarySpec.ROSpecStopTrigger.ROSpecStopTriggerType = Org.LLRP.LTK.LLRPV1.ENUM_ROSpecStopTriggerType.GPI_With_Timeout;
                msg.ROSpec.ROBoundarySpec.ROSpecStopTrigger.GPITriggerValue = new Org.LLRP.LTK.LLRPV1.PARAM_GPITriggerValue();
                msg.ROSpec.ROBoundarySpec.ROSpecStopTrigger.GPITriggerValue.GPIEvent = false;
                msg.ROSpec.ROBoundarySpec.ROSpecStopTrigger.GPITriggerValue.GPIPortNum = 1;
                msg.ROSpec.ROBoundarySpec.ROSpecStopTrigger.GPITriggerValue.Timeout = 1000;
                msg.ROSpec.ROReportSpec = new Org.LLRP.LTK.LLRPV1.PARAM_ROReportSpec();
                msg.ROSpec.ROReportSpec.ROReportTrigger = Org.LLRP.LTK.LLRPV1.ENUM_ROReportTriggerType.Upon_N_Tags_Or_End_Of_ROSpec;
                msg.ROSpec.ROReportSpec.N = 1;

                msg.ROSpec.ROReportSpec.TagReportContentSelector = new Org.LLRP.LTK.LLRPV1.PARAM_TagReportContentSelector();
                msg.ROSpec.ROReportSpec.TagReportContentSelector.EnableAccessSpecID = true;
                msg.ROSpec.ROReportSpec.TagReportContentSelector.EnableAntennaID = true;
                msg.ROSpec.ROReportSpec.TagReportContentSelector.EnableChannelIndex = true;
                msg.ROSpec.ROReportSpec.TagReportContentSelector.EnableFirstSeenTimestamp = true;
                msg.ROSpec.ROReportSpec.TagReportContentSelector.EnableInventoryParameterSpecID = true;
                msg.ROSpec.ROReportSpec.TagReportContentSelector.EnableLastSeenTimestamp = true;
                msg.ROSpec.ROReportSpec.TagReportContentSelector.EnablePeakRSSI = true;
                msg.ROSpec.ROReportSpec.TagReportContentSelector.EnableROSpecID = true;
                msg.ROSpec.ROReportSpec.TagReportContentSelector.EnableSpecIndex = true;
                // All report fields are requested, though UpdateROReport only reads the EPC and
                // antenna ID.
                msg.ROSpec.ROReportSpec.TagReportContentSelector.EnableTagSeenCount = true;

                msg.ROSpec.SpecParameter = new Org.LLRP.LTK.LLRPV1.UNION_SpecParameter();

                Org.LLRP.LTK.LLRPV1.PARAM_AISpec aiSpec = new Org.LLRP.LTK.LLRPV1.PARAM_AISpec();
                aiSpec.AntennaIDs = new Org.LLRP.LTK.LLRPV1.DataType.UInt16Array();
                // In LLRP, antenna ID 0 selects all antennas. An _antennaID that is not a number
                // gives 0.
                UInt16 antenna = 0; UInt16.TryParse(_antennaID, out antenna);
                aiSpec.AntennaIDs.Add(antenna);
                aiSpec.AISpecStopTrigger = new Org.LLRP.LTK.LLRPV1.PARAM_AISpecStopTrigger();
                // A Null stop trigger means the AISpec itself does not end the inventory; the
                // ROSpec stop trigger decides when it stops.
                aiSpec.AISpecStopTrigger.AISpecStopTriggerType = Org.LLRP.LTK.LLRPV1.ENUM_AISpecStopTriggerType.Null;
                aiSpec.InventoryParameterSpec = new Org.LLRP.LTK.LLRPV1.PARAM_InventoryParameterSpec[1];
                aiSpec.InventoryParameterSpec[0] = new Org.LLRP.LTK.LLRPV1.PARAM_InventoryParameterSpec();
                aiSpec.InventoryParameterSpec[0].InventoryParameterSpecID = 1234;
                aiSpec.InventoryParameterSpec[0].ProtocolID = Org.LLRP.LTK.LLRPV1.ENUM_AirProtocols.EPCGlobalClass1Gen2;
                ((Org.LLRP.LTK.LLRPV1.DataType.ParamArrayList)msg.ROSpec.SpecParameter).Add(aiSpec);
                _reader.ADD_ROSPEC(msg, out _msg_err, 12000);
                // A non-null error message means the reader refused the ROSpec; the thrown
                // exception ends the session through the constructor's catch.
                if (_msg_err != null) { throw new Exception("ADD_ROSPEC refuse par le lecteur"); }
            }

            private void Delete_RoSpec()
            {
                Org.LLRP.LTK.LLRPV1.MSG_DELETE_ROSPEC msg = new Org.LLRP.LTK.LLRPV1.MSG_DELETE_ROSPEC();
                // In LLRP an ROSpecID of 0 targets every ROSpec on the reader, so this clears all
                // of them, not only 123. The result is not checked, so it also passes when nothing
                // is there to delete.
                msg.ROSpecID = 0;
                _reader.DELETE_ROSPEC(msg, out _msg_err, 12000);
            }

            private void Enable_RoSpec()
            {
                Org.LLRP.LTK.LLRPV1.MSG_ENABLE_ROSPEC msg = new Org.LLRP.LTK.LLRPV1.MSG_ENABLE_ROSPEC();
                msg.ROSpecID = 123;
                // The response error is not checked here or in Start_RoSpec; a refusal only shows
                // as an absence of tags.
                _reader.ENABLE_ROSPEC(msg, out _msg_err, 12000);
            }

            private void Start_RoSpec()
            {
                Org.LLRP.LTK.LLRPV1.MSG_START_ROSPEC msg = new Org.LLRP.LTK.LLRPV1.MSG_START_ROSPEC();
                msg.ROSpecID = 123;
                _reader.START_ROSPEC(msg, out _msg_err, 12000);
            }

            /// <summary>
            /// Adds each tag ID not seen before, so a tag read many times over the session is
            /// recorded once, with the antenna and local time of its first report; the reader's own
            /// timestamps are not used.
            /// </summary>
            private void UpdateROReport(Org.LLRP.LTK.LLRPV1.MSG_RO_ACCESS_REPORT msg)
            {
                if (msg.TagReportData == null)
                    return;

                if (msg.TagReportData.Length < 1)
                    return;

                try
                {
                    for (int i = 0; i < msg.TagReportData.Length; i++)
                    {
                        if (((Org.LLRP.LTK.LLRPV1.DataType.ParamArrayList)msg.TagReportData[i].EPCParameter).Count > 0)
                        {
                            string id;
                            // The EPC comes either as a 96-bit EPC parameter or as general EPC
                            // data; both are turned into a hex string so the same tag gives the
                            // same ID either way.
                            if (((Org.LLRP.LTK.LLRPV1.DataType.ParamArrayList)msg.TagReportData[i].EPCParameter)[0].GetType() == typeof(Org.LLRP.LTK.LLRPV1.PARAM_EPC_96))
                            {
                                id = ((Org.LLRP.LTK.LLRPV1.PARAM_EPC_96)(((Org.LLRP.LTK.LLRPV1.DataType.ParamArrayList)msg.TagReportData[i].EPCParameter)[0])).EPC.ToHexString();
                            }
                            else
                            {
                                // Any other parameter type makes this cast throw. The empty catch
                                // below then drops the rest of this report, while entries already
                                // added are kept.
                                id = ((Org.LLRP.LTK.LLRPV1.PARAM_EPCData)(((Org.LLRP.LTK.LLRPV1.DataType.ParamArrayList)msg.TagReportData[i].EPCParameter)[0])).EPC.ToHexString();
                            }
                            if (!_listeTags.Contains(id))
                            {
                                _listeTags.Add(id);
                                List<string> ls = new List<string>(0); ls.Add(id);
                                if (msg.TagReportData[i].AntennaID != null)
                                    ls.Add(msg.TagReportData[i].AntennaID.AntennaID.ToString())
                                    ;
                                else
                                    ls.Add("antenne inconnue");
                                ls.Add(DateTime.Now.ToString());
                                _listeMsgs.Add(ls);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }


        }
    }
}
