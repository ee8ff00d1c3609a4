// Stands in for the LLRP toolkit library: the messages, parameters, enumerations and data types
// that src/Program.cs uses, with the values of LLRP 1.0.1. LLRPClient.cs encodes and decodes them.
using System;
using System.Collections.Generic;

namespace Org.LLRP.LTK.LLRPV1
{
    public enum ENUM_ConnectionAttemptStatusType
    {
        Success = 0,
        Failed_A_Reader_Initiated_Connection_Already_Exists = 1,
        Failed_A_Client_Initiated_Connection_Already_Exists = 2,
        Failed_Reason_Other_Than_A_Connection_Already_Exists = 3,
        Another_Connection_Attempted = 4
    }

    public enum ENUM_ROSpecState { Disabled = 0, Inactive = 1, Active = 2 }

    public enum ENUM_ROSpecStartTriggerType { Null = 0, Immediate = 1, Periodic = 2, GPI = 3 }

    public enum ENUM_ROSpecStopTriggerType { Null = 0, Duration = 1, GPI_With_Timeout = 2 }

    public enum ENUM_AISpecStopTriggerType { Null = 0, Duration = 1, GPI_With_Timeout = 2, Tag_Observation = 3 }

    public enum ENUM_ROReportTriggerType { None = 0, Upon_N_Tags_Or_End_Of_AISpec = 1, Upon_N_Tags_Or_End_Of_ROSpec = 2 }

    public enum ENUM_AirProtocols { Unspecified = 0, EPCGlobalClass1Gen2 = 1 }

    public delegate void delegateRoAccessReport(MSG_RO_ACCESS_REPORT msg);

    public class MSG_ADD_ROSPEC { public PARAM_ROSpec ROSpec; }

    public class MSG_DELETE_ROSPEC { public UInt32 ROSpecID; }

    public class MSG_ENABLE_ROSPEC { public UInt32 ROSpecID; }

    public class MSG_START_ROSPEC { public UInt32 ROSpecID; }

    public class MSG_RO_ACCESS_REPORT { public PARAM_TagReportData[] TagReportData; }

    /// <summary>Set by the client when the reader answers a request with a StatusCode other than 0.</summary>
    public class MSG_ERROR_MESSAGE { }

    public class PARAM_ROSpec
    {
        public UInt32 ROSpecID;
        public byte Priority;
        public ENUM_ROSpecState CurrentState;
        public PARAM_ROBoundarySpec ROBoundarySpec;
        public UNION_SpecParameter SpecParameter;
        public PARAM_ROReportSpec ROReportSpec;
    }

    public class PARAM_ROBoundarySpec
    {
        public PARAM_ROSpecStartTrigger ROSpecStartTrigger;
        public PARAM_ROSpecStopTrigger ROSpecStopTrigger;
    }

    public class PARAM_ROSpecStartTrigger
    {
        public ENUM_ROSpecStartTriggerType ROSpecStartTriggerType;
        public PARAM_GPITriggerValue GPITriggerValue;
    }

    /// <summary>
    /// Lacks the toolkit's DurationTriggerValue field, so the encoder always sends 0 for it.
    /// </summary>
    public class PARAM_ROSpecStopTrigger
    {
        public ENUM_ROSpecStopTriggerType ROSpecStopTriggerType;
        public PARAM_GPITriggerValue GPITriggerValue;
    }

    public class PARAM_GPITriggerValue
    {
        public UInt16 GPIPortNum;
        public bool GPIEvent;
        public UInt32 Timeout;
    }

    public class PARAM_ROReportSpec
    {
        public ENUM_ROReportTriggerType ROReportTrigger;
        public UInt16 N;
        public PARAM_TagReportContentSelector TagReportContentSelector;
    }

    public class PARAM_TagReportContentSelector
    {
        public bool EnableROSpecID;
        public bool EnableSpecIndex;
        public bool EnableInventoryParameterSpecID;
        public bool EnableAntennaID;
        public bool EnableChannelIndex;
        public bool EnablePeakRSSI;
        public bool EnableFirstSeenTimestamp;
        public bool EnableLastSeenTimestamp;
        public bool EnableTagSeenCount;
        public bool EnableAccessSpecID;
    }

    public class PARAM_AISpec
    {
        public DataType.UInt16Array AntennaIDs;
        public PARAM_AISpecStopTrigger AISpecStopTrigger;
        public PARAM_InventoryParameterSpec[] InventoryParameterSpec;
    }

    /// <summary>
    /// Only the type is kept here. The toolkit's class also has the duration, GPI and
    /// tag-observation triggers, and of these the encoder sends only a duration of 0.
    /// </summary>
    public class PARAM_AISpecStopTrigger { public ENUM_AISpecStopTriggerType AISpecStopTriggerType; }

    public class PARAM_InventoryParameterSpec
    {
        public UInt16 InventoryParameterSpecID;
        public ENUM_AirProtocols ProtocolID;
    }

    /// <summary>
    /// Holds only the EPC and the antenna ID, unlike the toolkit's class, which also has the other
    /// report fields that the content selector can enable.
    /// </summary>
    public class PARAM_TagReportData
    {
        public UNION_EPCParameter EPCParameter = new UNION_EPCParameter();
        public PARAM_AntennaID AntennaID;
    }

    public class PARAM_EPC_96 { public DataType.BitArray EPC; }

    public class PARAM_EPCData { public DataType.BitArray EPC; }

    public class PARAM_AntennaID { public UInt16 AntennaID; }

    /// <summary>The specs of a ROSpec; Program.cs adds one PARAM_AISpec.</summary>
    public class UNION_SpecParameter : DataType.ParamArrayList { }

    /// <summary>The EPC of a tag report: one PARAM_EPC_96 or PARAM_EPCData.</summary>
    public class UNION_EPCParameter : DataType.ParamArrayList { }
}

namespace Org.LLRP.LTK.LLRPV1.DataType
{
    public class ParamArrayList : List<object> { }

    public class UInt16Array : List<UInt16> { }

    /// <summary>A bit string packed into whole bytes, as an EPC travels in LLRP.</summary>
    public class BitArray
    {
        public byte[] Bytes;
        public int BitCount;

        public string ToHexString()
        {
            return Convert.ToHexString(Bytes).Substring(0, (BitCount + 3) / 4);
        }
    }
}
