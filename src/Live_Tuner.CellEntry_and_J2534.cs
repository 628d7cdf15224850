/*
 * Holds the live-tuning cell model and the J2534 link used to read and write memory over ISO
 * 15765, plus a few small WinForms helper controls. A CellEntry keeps a growing history of raw and
 * converted values for one table cell, with undo and redo over it, and can write its current raw
 * value into a local ROM file at a fixed offset. J2534 keeps one device and channel ID pair,
 * opened on demand by Connect. Every query calls Connect first, sends one frame, then polls for
 * the matching reply with a bounded retry count. Fetch and Write_and_Verify split larger transfers
 * into chunks of at most 64 bytes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using ZedGraph;

namespace QuavaRex
{
    public partial class Live_Tuner : Form
    {
        private static object ECU_Communications = new object();

        static String indata = "";

        /// <summary>
        /// One editable cell. Raw and converted values are stored side by side in two parallel
        /// arrays that act as an undo history. active_element is one past the current entry, and
        /// max_elements is one past the newest entry that Redo may reach. The getters read index
        /// active_element - 1, so at least one value must be set before formattedValue, rawValue,
        /// Value or updateROM are used.
        /// </summary>
        private class CellEntry
        {
            private int[] _rawValue;
            private float[] _Value;
            /// <summary>
            /// The count of entries currently in effect. It starts at 0, becomes 1 after the first
            /// assignment, and Undo never takes it below 1.
            /// </summary>
            int active_element;
            /// <summary>
            /// The upper bound for Redo. Each new assignment sets it equal to active_element, which
            /// discards any entries that were undone.
            /// </summary>
            int max_elements;

            public string format;
            public string toexpr;
            public string frexpr;
            public string storagetype;

            /// <summary>
            /// A 0..1 position of the current value between min_value and max_value. It is
            /// recomputed and clamped by both setters.
            /// </summary>
            public float colormap_index;
            public float min_value;
            public float max_value;
            public uint memory_address;
            public uint rom_address;
            /// <summary>
            /// The open ROM image that updateROM seeks and writes into at rom_address.
            /// </summary>
            public FileStream LocalROM;

            /// <summary>
            /// Renders the current converted value through the format string.
            /// </summary>
            public string formattedValue
            {
                get
                {
                    return sprintf(format, _Value[active_element - 1]);
                }
            }

            /// <summary>
            /// True once a second value has been recorded on top of the first. The first assignment
            /// is treated as the loaded baseline, not as an edit.
            /// </summary>
            public bool hasChanged
            {
                get
                {
                    if (active_element > 1)
                    {
                        return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Assigning appends a new history entry at active_element. The value is narrowed by
            /// storagetype, then converted through toexpr, and the colour index is updated. The
            /// cursor then advances and the redo range is cut to the new entry.
            /// </summary>
            public int rawValue
            {
                get
                {
                    return _rawValue[active_element - 1];
                }

                set
                {
                    // With the initial 255 slots, the 256th recorded value doubles both arrays to
                    // 510 before it is written.
                    if (active_element == _rawValue.Length) { Array.Resize(ref _rawValue, active_element * 2); Array.Resize(ref _Value, active_element * 2); } // the edit history grows as it fills
                    if (storagetype.Equals("int8") || storagetype.Equals("uint8"))
                    {
                        // For the 8-bit types, anything above 255 becomes 255 first. Values below
                        // 0 are not raised here.
                        if (value > 255) { value = 255; }
                    }

                    // The signed casts wrap values into range. For int8, 200 is stored as -56. For
                    // int16, 40000 is stored as -25536. uint16 and any other type keep the int as
                    // given.
                    if (storagetype.Equals("int8"))
                    {
                        _rawValue[active_element] = (sbyte)value;
                    }
                    else if (storagetype.Equals("int16"))
                    {
                        _rawValue[active_element] = (short)value;
                    }
                    else
                    {
                        _rawValue[active_element] = value;
                    }

                    // The converted value is always derived from the stored raw value, so it
                    // reflects the clamping and wrapping above.
                    _Value[active_element] = doMath(toexpr, _rawValue[active_element]);

                    // Example: min 0, max 100 and a value of 25 gives 0.25, while a value of 150
                    // clamps to 1. If min equals max the division is by zero in float arithmetic,
                    // and the two checks below only catch results that compare above 1 or below 0.
                    colormap_index = (_Value[active_element] - min_value) / (max_value - min_value);
                    if (colormap_index > 1.0)
                    {
                        colormap_index = 1.0f;
                    }
                    if (colormap_index < 0.0)
                    {
                        colormap_index = 0.0f;
                    }

                    // The advance makes this entry current. Setting max_elements to the same index
                    // drops the entries that Redo could have restored.
                    active_element++;
                    max_elements = active_element;
                }
            }

            /// <summary>
            /// Assigning a display value converts it back through frexpr, rounds it to an int raw
            /// value, and then re-derives the display value from that raw value. What is read back
            /// can therefore differ from what was assigned.
            /// </summary>
            public float Value
            {
                get
                {
                    return _Value[active_element - 1];
                }

                set
                {
                    if (active_element == _rawValue.Length) { Array.Resize(ref _rawValue, active_element * 2); Array.Resize(ref _Value, active_element * 2); } // the edit history grows as it fills
                    // Math.Round uses round-half-to-even, so a converted 2.5 becomes 2 and 3.5
                    // becomes 4.
                    _rawValue[active_element] = (int)(Math.Round(doMath(frexpr, value)));

                    // Only the 255 ceiling is applied here. Unlike the rawValue setter, no signed
                    // narrowing is done for int8 or int16.
                    if (storagetype.Equals("int8") || storagetype.Equals("uint8"))
                    {
                        if (_rawValue[active_element] > 255) { _rawValue[active_element] = 255; }
                    }

                    _Value[active_element] = doMath(toexpr, _rawValue[active_element]);

                    colormap_index = (_Value[active_element] - min_value) / (max_value - min_value);
                    if (colormap_index > 1.0)
                    {
                        colormap_index = 1.0f;
                    }
                    if (colormap_index < 0.0)
                    {
                        colormap_index = 0.0f;
                    }

                    active_element++;
                    max_elements = active_element;
                }
            }

            /// <summary>
            /// Starts with an empty history of 255 slots. storagetype and the expressions must be
            /// set before the first assignment, because both setters read them.
            /// </summary>
            public CellEntry()
            {
                active_element = 0;
                max_elements = 0;

                _rawValue = new int[255];
                _Value = new float[255];
            }

            /// <summary>
            /// Writes the current raw value into LocalROM at rom_address. The 8-bit types write one
            /// byte, and the 16-bit types write two bytes with the high byte first. Any other
            /// storagetype writes nothing.
            /// </summary>
            public void updateROM()
            {
                if (storagetype.Equals("int8") || storagetype.Equals("uint8"))
                {
                    byte[] backup_uint8 = new byte[1];

                    backup_uint8[0] = (byte)_rawValue[active_element - 1];
                    LocalROM.Seek(rom_address, SeekOrigin.Begin);
                    LocalROM.Write(backup_uint8, 0, 1);
                }
                else
                {
                    if (storagetype.Equals("int16") || storagetype.Equals("uint16"))
                    {
                        byte[] backup_uint16 = new byte[2];

                        // Big-endian order: a raw value of 0x1234 is written as 0x12 then 0x34,
                        // and -2 is written as 0xFF then 0xFE.
                        backup_uint16[0] = (byte)(_rawValue[active_element - 1] >> 8);
                        backup_uint16[1] = (byte)(_rawValue[active_element - 1]);
                        LocalROM.Seek(rom_address, SeekOrigin.Begin);
                        LocalROM.Write(backup_uint16, 0, 2);
                    }
                }
            }

            /// <summary>
            /// Moves back one entry but never past the first, so the baseline value stays
            /// reachable. The arrays are untouched, so Redo can step forward again.
            /// </summary>
            public void Undo()
            {
                if (active_element > 1) { active_element--; }
            }

            /// <summary>
            /// Moves forward only up to the newest entry recorded since the last assignment.
            /// </summary>
            public void Redo()
            {
                if (active_element < max_elements) { active_element++; }
            }
        }

        /// <summary>
        /// Wraps a pass-through interface library for one device and one ISO 15765 channel. The
        /// constants are the numeric IDs that the pass-through API expects for protocols, ioctls,
        /// filter types and error codes. Messages are built by hand in unmanaged memory using the
        /// API's message layout: six 32-bit fields (protocol, receive status, transmit flags,
        /// timestamp, data size, extra-data index) followed by the data bytes at offset 24.
        /// </summary>
        public class J2534
        {
            const int CAN = 5;
            public const int ISO15765 = 6;

            public const int ISO15765_FRAME_PAD = 0x40;
            public const int BLOCKING = 0x10000;

            const int SET_CONFIG = 2;

            const int ISO15765_BS = 30;
            const int ISO15765_STMIN = 31;
            const int ISO15765_FIRST_FRAME = 1;

            const int CLEAR_TX_BUFFER = 7;
            const int CLEAR_RX_BUFFER = 8;
            const int CLEAR_MSG_FILTERS = 10;

            const int PASS_FILTER = 1;
            const int FLOW_CONTROL_FILTER = 3;

            const int ERR_TIMEOUT = 0x09;
            const int ERR_BUFFER_EMPTY = 0x10;
            const int ERR_INVALID_CHANNEL_ID = 0x02;
            const int ERR_DEVICE_NOT_CONNECTED = 0x08;
            const int ERR_DEVICE_IN_USE = 0x0E;

            const uint TX_IOCTL_BASE = 0x00070000;
            const uint TX_IOCTL_SET_DLL_DEBUG_FLAGS = (TX_IOCTL_BASE + 1);
            const uint TX_IOCTL_GET_DEVICE_INSTANCES = (TX_IOCTL_BASE + 4);
            const uint TX_IOCTL_DLL_DEBUG_FLAG_J2534_CALLS = 0x00000001;

            /// <summary>
            /// Zero means not open. Connect reopens both IDs whenever either one is zero, and
            /// Disconnect resets both to zero.
            /// </summary>
            public uint GlobalDeviceID = 0;
            public uint GlobalChannelID = 0;

            /// <summary>
            /// Running totals kept across calls. total_mode23_count counts read attempts beyond the
            /// first attempt, and total_retry_count adds every error counted by Write_and_Verify.
            /// </summary>
            public uint total_mode23_count = 0;
            public uint total_retry_count = 0;

            /// <summary>
            /// The chunk size used by Fetch and Write_and_Verify. It must stay within one byte,
            /// because the length goes into a single frame byte.
            /// </summary>
            const uint max_pdu_length = 64;

            [DllImport("op20pt32.dll")]
            public static extern unsafe int PassThruOpen([In] void* pName, out UInt32 pDeviceID);

            [DllImport("op20pt32.dll")]
            public static extern int PassThruClose([In] UInt32 DeviceID);

            [DllImport("op20pt32.dll")]
            public static extern int PassThruConnect([In] UInt32 DeviceID, [In] UInt32 ProtocolID, [In] UInt32 Flags, [In] UInt32 BaudRate, out UInt32 pChannelID);

            [DllImport("op20pt32.dll")]
            public static extern int PassThruDisconnect([In] UInt32 ChannelID);

            [DllImport("op20pt32.dll")]
            public static extern int PassThruReadMsgs([In] UInt32 ChannelID, [In] IntPtr pRecvMsg, out UInt32 pNumMsgs, [In] UInt32 timeout);

            [DllImport("op20pt32.dll")]
            public static extern int PassThruWriteMsgs([In] UInt32 ChannelID, [In] IntPtr pSendMsg, out UInt32 pNumMsgs, [In] UInt32 timeout);

            [DllImport("op20pt32.dll")]
            public static extern int PassThruStartMsgFilter([In] UInt32 ChannelID, [In] UInt32 FilterType, [In] IntPtr pMaskMsg, [In] IntPtr pPatternMsg, [In] IntPtr pFlowControlMsg, out UInt32 pMsgID);

            [DllImport("op20pt32.dll")]
            public static extern int PassThruStopMsgFilter([In] UInt32 ChannelID, [In] UInt32 FilterType);

            [DllImport("op20pt32.dll")]
            public static extern int PassThruIoctl([In] UInt32 HandleID, [In] UInt32 IoctlID, [In] IntPtr pInput, [In] IntPtr pOutput);

            [DllImport("op20pt32.dll")]
            public static extern int PassThruGetLastError([In] IntPtr error);

            [DllImport("op20pt32.dll")]
            public static extern int PassThruSetProgrammingVoltage([In] UInt32 DeviceID, [In] UInt32 Pin, [In] UInt32 Voltage);

            /// <summary>
            /// Asks the library for its device instance list through a vendor ioctl, using a
            /// 1024-byte output buffer. It returns the text found there, or an empty string when
            /// the ioctl reports any non-zero status. The finally block frees the buffer on both
            /// paths.
            /// </summary>
            public String J2534_Detect_OP20()
            {
                IntPtr buf = Marshal.AllocHGlobal(1024);

                try
                {
                    if (PassThruIoctl(0, TX_IOCTL_GET_DEVICE_INSTANCES, IntPtr.Zero, buf) == 0)
                    {
                        return Marshal.PtrToStringAuto(buf);
                    }
                    else
                    {
                        return "";
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buf);
                }
            }

            /// <summary>
            /// Reads the library's last error text into a 256-byte buffer as an ANSI string. It is
            /// called right after a failing call so the text matches that failure.
            /// </summary>
            public String J2534_Error()
            {
                IntPtr buf = Marshal.AllocHGlobal(256);

                PassThruGetLastError(buf);

                String buffer = Marshal.PtrToStringAnsi(buf);
                Marshal.FreeHGlobal(buf);

                return buffer;
            }

            /// <summary>
            /// Sends one message on the current channel with a transmit timeout of 0. The data
            /// comes from Data[0..DataSize). Any non-zero status is turned into an exception
            /// carrying the library's error text, so the return value is 0 whenever the method
            /// returns.
            /// </summary>
            public int J2534_Send(UInt32 ProtocolID, UInt32 Flags, byte[] Data, UInt32 DataSize)
            {
                uint NumMsgs = 1;

                // The buffer size is the 24-byte header plus the data. The zeroed fields are
                // receive status, timestamp and extra-data index, which are not used when sending.
                IntPtr pMsgs = Marshal.AllocHGlobal((int)(24 + DataSize));
                Marshal.WriteInt32(pMsgs, 0, (int)ProtocolID);
                Marshal.WriteInt32(pMsgs, 4, 0);
                Marshal.WriteInt32(pMsgs, 8, (int)Flags);
                Marshal.WriteInt32(pMsgs, 12, 0);
                Marshal.WriteInt32(pMsgs, 16, (int)DataSize);
                Marshal.WriteInt32(pMsgs, 20, 0);

                for (int i = 0; i < DataSize; i++)
                {
                    Marshal.WriteByte(pMsgs, 24 + i, Data[i]);
                }

                // The buffer is freed before the status is checked, so the error path does not
                // leave it allocated.
                int result = PassThruWriteMsgs(GlobalChannelID, pMsgs, out NumMsgs, 0);
                Marshal.FreeHGlobal(pMsgs);

                if (result != 0)
                {
                    throw new System.ApplicationException("Error: PassThruWriteMsgs - " + J2534_Error());
                }

                return 0;
            }

            /// <summary>
            /// Opens the device and an ISO 15765 channel at 500000 baud, clears the transmit
            /// buffer, receive buffer and filters, sets block size and separation time, and
            /// installs one flow-control filter. Each failing open, connect, clear or filter call
            /// throws with the library's error text.
            /// </summary>
            public unsafe void Connect()
            {
                // This skips all setup when both IDs are set, so repeated calls from every query
                // cost nothing once the link is up.
                if ((GlobalDeviceID == 0) | (GlobalChannelID == 0))
                {
                    uint LocalDeviceID = GlobalDeviceID;
                    uint LocalChannelID = GlobalChannelID;

                    // Closes whatever half of the pair is still open before reopening, so a lone
                    // device or channel ID does not stay allocated.
                    Disconnect();

                    if (PassThruOpen(null, out LocalDeviceID) != 0)
                    {
                        throw new System.ApplicationException("Error: PassThruOpen - " + J2534_Error());
                    }

                    GlobalDeviceID = LocalDeviceID;

                    if (PassThruConnect(GlobalDeviceID, ISO15765, 0, 500000, out LocalChannelID) != 0)
                    {
                        throw new System.ApplicationException("Error: PassThruConnect - " + J2534_Error());
                    }

                    GlobalChannelID = LocalChannelID;

                    if (PassThruIoctl(GlobalChannelID, CLEAR_TX_BUFFER, IntPtr.Zero, IntPtr.Zero) != 0)
                    {
                        throw new System.ApplicationException("Error: PassThruIoctl - " + J2534_Error());
                    }

                    if (PassThruIoctl(GlobalChannelID, CLEAR_RX_BUFFER, IntPtr.Zero, IntPtr.Zero) != 0)
                    {
                        throw new System.ApplicationException("Error: PassThruIoctl - " + J2534_Error());
                    }

                    if (PassThruIoctl(GlobalChannelID, CLEAR_MSG_FILTERS, IntPtr.Zero, IntPtr.Zero) != 0)
                    {
                        throw new System.ApplicationException("Error: PassThruIoctl - " + J2534_Error());
                    }

                    // Two parameter/value pairs: block size 0x20 and a minimum separation time of
                    // 0.
                    IntPtr configPtr = Marshal.AllocHGlobal(16);

                    Marshal.WriteInt32(configPtr, 0, ISO15765_BS);         //ISO15765 Block Size
                    Marshal.WriteInt32(configPtr, 4, 0x20);                //Block Size value
                    Marshal.WriteInt32(configPtr, 8, ISO15765_STMIN);      //ISO15765 Stmin
                    Marshal.WriteInt32(configPtr, 12, 0x00000000);         //Stmin value

                    // The list header passed to SET_CONFIG. The first field is the number of
                    // pairs, two here, and the second is the address of the pairs. The address is
                    // stored as a 32-bit value.
                    IntPtr WritePtr = Marshal.AllocHGlobal(8);
                    Marshal.WriteInt32(WritePtr, 0, SET_CONFIG);
                    Marshal.WriteInt32(WritePtr, 4, configPtr.ToInt32());

                    PassThruIoctl(GlobalChannelID, SET_CONFIG, WritePtr, IntPtr.Zero);
                    Marshal.FreeHGlobal(WritePtr);
                    Marshal.FreeHGlobal(configPtr);

                    // The mask, pattern and flow-control messages each carry a 4-byte ID as their
                    // only data, so DataSize is 4 and each message is 28 bytes. The all-0xFF mask
                    // makes every one of the four ID bytes significant.
                    IntPtr pMask = Marshal.AllocHGlobal(28);
                    Marshal.WriteInt32(pMask, 0, ISO15765);
                    Marshal.WriteInt32(pMask, 4, 0x00000000);
                    Marshal.WriteInt32(pMask, 8, (ISO15765_FRAME_PAD));
                    Marshal.WriteInt32(pMask, 12, 0);
                    Marshal.WriteInt32(pMask, 16, 4);
                    Marshal.WriteInt32(pMask, 20, 0);
                    Marshal.WriteByte(pMask, 24, 0xFF);
                    Marshal.WriteByte(pMask, 25, 0xFF);
                    Marshal.WriteByte(pMask, 26, 0xFF);
                    Marshal.WriteByte(pMask, 27, 0xFF);

                    // Incoming frames must carry exactly this four-byte ID to pass the filter.
                    IntPtr pPattern = Marshal.AllocHGlobal(28);
                    Marshal.WriteInt32(pPattern, 0, ISO15765);
                    Marshal.WriteInt32(pPattern, 4, 0x00000000);
                    Marshal.WriteInt32(pPattern, 8, (ISO15765_FRAME_PAD));
                    Marshal.WriteInt32(pPattern, 12, 0);
                    Marshal.WriteInt32(pPattern, 16, 4);
                    Marshal.WriteInt32(pPattern, 20, 0);
                    Marshal.WriteByte(pPattern, 24, 0x00);
                    Marshal.WriteByte(pPattern, 25, 0x00);
                    Marshal.WriteByte(pPattern, 26, 0x07);
                    Marshal.WriteByte(pPattern, 27, 0xE8);

                    // This four-byte ID goes out on flow-control frames. It is the same ID that
                    // the queries put at the start of their payloads.
                    IntPtr pFlowControl = Marshal.AllocHGlobal(28);
                    Marshal.WriteInt32(pFlowControl, 0, ISO15765);
                    Marshal.WriteInt32(pFlowControl, 4, 0x00000000);
                    Marshal.WriteInt32(pFlowControl, 8, (ISO15765_FRAME_PAD));
                    Marshal.WriteInt32(pFlowControl, 12, 0);
                    Marshal.WriteInt32(pFlowControl, 16, 4);
                    Marshal.WriteInt32(pFlowControl, 20, 0x00000000);
                    Marshal.WriteByte(pFlowControl, 24, 0x00);
                    Marshal.WriteByte(pFlowControl, 25, 0x00);
                    Marshal.WriteByte(pFlowControl, 26, 0x07);
                    Marshal.WriteByte(pFlowControl, 27, 0xE0);

                    UInt32 LocalMessageID;

                    // If the filter call throws, the three message buffers above are not freed.
                    if (PassThruStartMsgFilter(GlobalChannelID, FLOW_CONTROL_FILTER, pMask, pPattern, pFlowControl, out LocalMessageID) != 0)
                    {
                        throw new System.ApplicationException("Error: PassThruStartMsgFilter - " + J2534_Error());
                    }

                    Marshal.FreeHGlobal(pMask);
                    Marshal.FreeHGlobal(pPattern);
                    Marshal.FreeHGlobal(pFlowControl);

                    // Gives the link a short pause after setup before the caller's first send.
                    Thread.Sleep(100);
                }
            }

            /// <summary>
            /// Disconnects the channel before closing the device, then zeroes both IDs so the next
            /// Connect does a full reopen. The status codes are not checked.
            /// </summary>
            public void Disconnect()
            {
                if (GlobalChannelID > 0)
                {
                    PassThruDisconnect(GlobalChannelID);
                }
                GlobalChannelID = 0;

                if (GlobalDeviceID > 0)
                {
                    PassThruClose(GlobalDeviceID);
                }
                GlobalDeviceID = 0;
            }

            /// <summary>
            /// Reads length bytes from address using mode 0x23. It sends the request up to 3 times
            /// and, after each send, polls for a reply that starts with 0x63 (0x23 + 0x40) and
            /// whose data size matches. It returns the data bytes, or null when no attempt got a
            /// matching reply.
            /// </summary>
            public byte[] ISO15765_Mode23_Query(UInt32 address, UInt32 length)
            {
                byte[] Payload = new byte[12];
                byte[] Message = null;
                int err = 0;
                UInt32 retry_count = 0;
                bool finished = false;

                this.Connect();

                Payload[0] = 0x00;                              //Arb ID 
                Payload[1] = 0x00;                              //
                Payload[2] = 0x07;                              //
                Payload[3] = 0xE0;                              //
                Payload[4] = 0x23;                              //Mode
                // The address is split into three bytes, high to low, and any bits above 24 are
                // dropped. Example: 0x012345 gives 0x01, 0x23, 0x45.
                Payload[5] = (byte)(address >> 16);             //Address
                Payload[6] = (byte)((address - ((address >> 16) << 16)) >> 8);        //
                Payload[7] = (byte)(address - ((address >> 8) << 8));                 //
                // Only the low byte of length is sent, so callers must keep length at or below
                // 255. Fetch keeps it at or below 64.
                Payload[8] = (byte)(length);                    //Length

                // One receive buffer is reused for every read: the 24-byte header plus up to 1024
                // data bytes.
                IntPtr pMsgs = Marshal.AllocHGlobal(1048);

                while ((finished == false) && (retry_count < 3))
                {
                    retry_count++;

                    //Send the Query
                    this.J2534_Send(ISO15765, ISO15765_FRAME_PAD, Payload, 9);

                    bool msg_received = false;
                    int retry_loops = 0;

                    // Each timed-out read adds 10, so this allows about 15 empty reads for any
                    // length of 7 or more per step. Example: length 64 gives 15 * 10 = 150, which
                    // is 15 reads of up to 10 ms each. Length 6 gives 15, which is only 2 reads.
                    int retry_timeout_loop = 15 * (1 + (int)(length / 7));

                    while ((msg_received == false) && (retry_loops < retry_timeout_loop))
                    {

                        UInt32 NumMsgs = 1;
                        try
                        {
                            // The read waits up to 10 ms for one message.
                            if ((err = PassThruReadMsgs(GlobalChannelID, pMsgs, out NumMsgs, 10)) != 0)
                            {
                                // An empty or timed-out read only uses up the wait budget. The
                                // same request is not resent until the budget runs out.
                                if ((err == ERR_TIMEOUT) | (err == ERR_BUFFER_EMPTY))
                                {
                                    retry_loops += 10;
                                }
                                else if ((err == ERR_INVALID_CHANNEL_ID) | (err == ERR_DEVICE_NOT_CONNECTED))
                                {
                                    // A lost channel or device ends this wait with no data.
                                    // Connect is not called again in the loop, so the remaining
                                    // attempts resend on the same channel ID.
                                    msg_received = true;
                                }
                                else
                                {
                                    // The throw is caught by the catch below, which counts it as
                                    // an extra attempt and ends the current wait.
                                    throw new System.ApplicationException("Error: Mode23 - PassThruReadMsgs = " + J2534_Error());
                                }
                            }
                            else
                            {
                                // Offset 28 is the first byte after the 4-byte ID at the start of
                                // the data, which is the reply's mode byte.
                                UInt32 response_mode = Marshal.ReadByte(pMsgs, 28);

                                // Data size must be the 4 ID bytes plus the mode byte plus the
                                // requested bytes. Example: length 64 requires 69. A reply with
                                // any other size is ignored and polling continues.
                                if ((response_mode == 0x63) && ((UInt32)Marshal.ReadInt32(pMsgs, 16) == (length + 5)))
                                {
                                    Message = new byte[length];

                                    for (int i = 0; i < length; i++)
                                    {
                                        Message[i] = Marshal.ReadByte(pMsgs, 29 + i);
                                    }

                                    msg_received = true;
                                    finished = true;
                                }
                                else if ((response_mode == 0x7F) && (Marshal.ReadByte(pMsgs, 30) == 0x78))
                                {
                                    // A 0x7F reply with 0x78 in its third data byte does not count
                                    // as an answer. The loop pauses 2 ms and keeps reading within
                                    // the same budget.
                                    Thread.Sleep(2);
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                            // Counting the failure here as well as at the top of the outer loop
                            // means one exception uses up two of the three attempts.
                            retry_count++;
                            break;
                        }
                    }
                }

                Marshal.FreeHGlobal(pMsgs);

                // Only attempts beyond the first are added. A first-try success adds nothing.
                if (retry_count > 1)
                {
                    total_mode23_count += (retry_count - 1);
                }

                return Message;
            }

            /// <summary>
            /// Writes length bytes of Payload to address using mode 0x3D, trying up to 3 times. It
            /// returns true once a reply starting with 0x7D (0x3D + 0x40) arrives. Read errors
            /// other than timeout or empty buffer are thrown to the caller rather than retried.
            /// </summary>
            public bool ISO15765_Mode3D_Query(UInt32 address, byte[] Payload, UInt32 length, UInt32 requested_timeout)
            {
                byte[] Message = new byte[9 + length];

                int err = 0;
                UInt32 retry_count = 0;
                bool finished = false;

                this.Connect();

                while ((finished == false) && (retry_count < 3))
                {
                    retry_count++;

                    Message[0] = 0x00;                             //Arb ID 
                    Message[1] = 0x00;                             //
                    Message[2] = 0x07;                             //
                    Message[3] = 0xE0;                             //
                    Message[4] = 0x3D;                             //Mode
                    Message[5] = (byte)(address >> 16);             //Address
                    Message[6] = (byte)((address - ((address >> 16) << 16)) >> 8);          //
                    Message[7] = (byte)(address - ((address >> 8) << 8));                   //
                    Message[8] = (byte)(length);                   //Length

                    for (int i = 0; i < length; i++)
                    {
                        Message[9 + i] = Payload[i];
                    }

                    this.J2534_Send(ISO15765, ISO15765_FRAME_PAD, Message, 9 + length);

                    bool msg_received = false;
                    int retry_loops = 0;

                    // The number of non-blocking polls, each followed by a 1 ms sleep when nothing
                    // arrives. Example: length 64 gives 32 + 9 = 41 polls. A non-zero
                    // requested_timeout replaces this count.
                    int retry_timeout_loop = 32 + (int)(length / 7);

                    if (requested_timeout > 0)
                    {
                        retry_timeout_loop = (int)requested_timeout;
                    }

                    while ((msg_received == false) && (retry_loops < retry_timeout_loop))
                    {
                        UInt32 NumMsgs = 1;
                        // A new receive buffer is allocated and freed on every poll, including on
                        // the error path just before the throw.
                        IntPtr pMsgs = Marshal.AllocHGlobal(4120);
                        if ((err = PassThruReadMsgs(GlobalChannelID, pMsgs, out NumMsgs, 0)) != 0)
                        {
                            if ((err == ERR_TIMEOUT) | (err == ERR_BUFFER_EMPTY))
                            {
                                Thread.Sleep(1);
                                retry_loops++;
                            }
                            else
                            {
                                Marshal.FreeHGlobal(pMsgs);
                                throw new System.ApplicationException("Error: Mode3D - PassThruReadMsgs = " + J2534_Error());
                            }
                        }
                        else
                        {
                            UInt32 response_mode = Marshal.ReadByte(pMsgs, 28);

                            // Any reply with the expected mode counts as success. The address and
                            // data are not checked here, so Write_and_Verify reads the bytes back.
                            if (response_mode == 0x7D)
                            {
                                msg_received = true;
                                finished = true;
                            }
                            else if ((response_mode == 0x7F) && (Marshal.ReadByte(pMsgs, 30) == 0x78))
                            {
                                Thread.Sleep(2);
                            }
                        }

                        Marshal.FreeHGlobal(pMsgs);
                    }
                }

                return finished;
            }

            /// <summary>
            /// Sends one mode-0x3D frame whose last three bytes are the low bytes of the three
            /// arguments, with 0 in the high address byte. It does not wait for or read any reply,
            /// and it returns true whenever the send does not throw.
            /// </summary>
            public bool ISO15765_Mode3D_Test_Query(UInt32 e85, UInt32 afr, UInt32 fuel_temp)
            {
                byte[] Message = new byte[9];

                this.Connect();

                Message[0] = 0x00;                             //Arb ID 
                Message[1] = 0x00;                             //
                Message[2] = 0x07;                             //
                Message[3] = 0xE0;                             //
                Message[4] = 0x3D;                             //Mode
                Message[5] = 0x00;
                Message[6] = (byte)(e85);
                Message[7] = (byte)(afr);
                Message[8] = (byte)(fuel_temp);

                this.J2534_Send(ISO15765, ISO15765_FRAME_PAD, Message, 9);

                return true;
            }

            /// <summary>
            /// Reads length bytes starting at address in chunks of at most max_pdu_length, each
            /// chunk placed at its own offset in the result. Example: length 150 reads 64 bytes at
            /// address, 64 at address + 64, and 22 at address + 128. It returns null as soon as any
            /// chunk fails, discarding what was already read.
            /// </summary>
            public byte[] ISO15765_Mode23_Fetch(UInt32 address, UInt32 length)
            {
                UInt32 offset = 0;
                byte[] buffer = new byte[length];

                // the following "do while" loop controls the maximum packet size in pdu_length. 

                do
                {
                    // The do-while always runs at least once, so a length of 0 still sends one
                    // request with a length of 0.
                    UInt32 pdu_length = length - offset;

                    if (pdu_length > max_pdu_length)
                    {
                        pdu_length = max_pdu_length;
                    }

                    byte[] Message = ISO15765_Mode23_Query(address + offset, pdu_length);

                    if (Message == null)
                    {
                        return null;
                    }

                    Array.ConstrainedCopy(Message, 0, buffer, (int)offset, (int)pdu_length);

                    offset += pdu_length;
                } while (offset < length);

                return buffer;
            }

            /// <summary>
            /// Writes Payload in chunks of at most 64 bytes, reading each chunk back and comparing
            /// it before moving on. A failed write, a failed read or any mismatched byte repeats
            /// the same chunk. It gives up once 10 or more errors have been counted on a bad chunk.
            /// It returns -1 when the total error count is 5 or more and 0 otherwise, so a transfer
            /// that finally succeeds after 6 retries still returns -1.
            /// </summary>
            public int Write_and_Verify(UInt32 address, byte[] Payload, UInt32 length)
            {
                bool bad_frame;
                int err_count = 0;
                UInt32 offset = 0;

                while (true)
                {
                    bad_frame = false;

                    //Select packet size
                    UInt32 pdu_length = length - offset;

                    if (pdu_length > max_pdu_length)
                    {
                        pdu_length = max_pdu_length;
                    }

                    // The buffer is sized to the full length, but only the first pdu_length bytes
                    // are filled and sent.
                    byte[] Messages = new byte[length];

                    Array.ConstrainedCopy(Payload, (int)offset, Messages, 0, (int)pdu_length);

                    if (ISO15765_Mode3D_Query(address + offset, Messages, pdu_length, 0) == false)
                    {
                        err_count++;
                        bad_frame = true;
                    }
                    else
                    {
                        byte[] Verification_Data = ISO15765_Mode23_Query(address + offset, pdu_length);

                        if (Verification_Data == null)
                        {
                            err_count++;
                            bad_frame = true;
                        }
                        else
                        {
                            // Each differing byte adds one error. A chunk with 3 wrong bytes
                            // counts as 3 errors, not 1.
                            for (int i = 0; i < pdu_length; i++)
                            {
                                if ((Verification_Data[i]) != (Payload[offset + i]))
                                {
                                    err_count++;
                                    bad_frame = true;
                                }
                            }

                            // The offset only advances after a clean compare, so a bad chunk is
                            // retried from the same address.
                            if (bad_frame == false)
                            {
                                offset += pdu_length;
                            }
                        }
                    }

                    // A bad chunk loops again while fewer than 10 errors have been counted in
                    // total across all chunks.
                    if ((bad_frame == true) && (err_count < 10))
                    {
                        continue;
                    }

                    // This ends the loop when all bytes are verified, or when a bad chunk arrives
                    // after the error count has reached 10.
                    if ((offset >= length) || (bad_frame == true))
                    {
                        break;
                    }
                }

                total_retry_count += (uint)err_count;

                if (err_count >= 5)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
        }
    }

    /// <summary>
    /// A drop-down that hosts any control as its single item. Its size is taken from the content at
    /// construction.
    /// </summary>
    public class PopupWindow : ToolStripDropDown
    {
        private Control _content;
        private ToolStripControlHost _host;

        public PopupWindow(Control content)
        {
            this.AutoSize = true;
            this.DoubleBuffered = true;
            this.ResizeRedraw = true;

            // The popup does not close on outside clicks or focus loss, so whoever shows it must
            // close it.
            AutoClose = false;

            _content = content;
            _host = new ToolStripControlHost(content);

            this.MinimumSize = content.MinimumSize;
            // Maximum and current size both equal the content's size, so the popup cannot grow
            // past the content it was built for.
            this.MaximumSize = content.Size;
            this.Size = content.Size;

            content.Location = Point.Empty;
            this.Items.Add(_host);
        }
    }

    public class CustomPanel : Panel
    {
        protected override Point ScrollToControl(Control activeControl)
        {
            // Returning the current location prevents the panel from
            // scrolling to the active control when the panel loses and regains focus 
            return this.DisplayRectangle.Location;
        }
    }

    /// <summary>
    /// A panel that holds its own MdiClient, so MDI child windows can be shown inside a panel
    /// instead of a top-level form.
    /// </summary>
    public class MdiClientPanel : Panel
    {
        MdiClient ctlClient = new MdiClient();
        Form mdiForm;

        public MdiClientPanel()
        {
            Controls.Add(ctlClient);
        }
        /// <summary>
        /// On first access this creates a hidden Form and stores the panel's MdiClient in that
        /// form's private ctlClient field through reflection. The same form is returned afterwards.
        /// Using it depends on Form keeping a non-public instance field with exactly that name.
        /// </summary>
        public Form MdiForm
        {
            get
            {
                // Lazy init
                if (mdiForm == null)
                {
                    mdiForm = new Form();

                    // This is the unevitable reflection part born from the
                    // fact that MdiClient doesn't have a public MdiFormParent
                    // property !
                    typeof(Form).GetField("ctlClient", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(mdiForm, ctlClient);
                }
                return mdiForm;
            }
        }
    }
}
