/*
 * Reads and sets the state of the machine's wireless radios through private WMI read and write
 * commands. IsBIOS2009 and the WirelessDevice constructor each issue a read through
 * PrivateWMI.ExecuteMethod, size their buffers from the PvtReadTypes table, and count a call as
 * passed only when hr is 0 and the error text is "PASS". The first WirelessDevice built fills a
 * static status table for all four radio types. It chooses the 0x1B device-list reply or the older
 * 0x05 bit-field reply by an SMBIOS byte, and later instances read from that table.
 * setWirelessDevice reads the 0x1B reply and writes back a request built from it.
 */
using System;
using System.Collections.Specialized;
using IXVEVO.DALVITIX.WMI;

namespace wmiMFGTool
{
    class Wireless
    {
        /// <summary>
        /// Holds the result of the feature query; it is only meaningful together with
        /// _bios2009IsSet.
        /// </summary>
        private static Boolean _bios2009 = false;
        private static Boolean _bios2009IsSet = false;

        /// <summary>
        /// Tested against byte 0 of the 0x0D reply only, so a reply byte of 0x1F sets the flag and
        /// 0x0F does not.
        /// </summary>
        private const UInt32 BIOS2009Flag = 0x10;

        /// <summary>
        /// Byte offsets and sizes inside the 0x1B reply. The device count sits at byte 7, and the
        /// records start at byte 16, one every 16 bytes. Within a record, the type is at byte 0 and
        /// a 32-bit status word starts at byte 11.
        /// </summary>
        private const int WirelessDeviceCountByte = 7;
        private const int WirelessDeviceListByte = 16;
        private const int WirelessDeviceStructSize = 16;
        private const int DeviceTypeByte = 0;
        private const int WirelessDeviceStatusByte = 11;

        
        /// <summary>
        /// Any failure of the 0x0D read, whether a nonzero hr or text other than "PASS", makes the
        /// property report false rather than throw.
        /// </summary>
        public static bool IsBIOS2009
        {
            get
            {
                if (!_bios2009IsSet)
                {
                    PrivateWMI WMIDevice = new PrivateWMI();
                    String strError = null;

                    // Both buffers are sized from the read table for command 0x0D, and outData is
                    // passed by ref so the call fills it.
                    Byte[] inData = new Byte[PrivateWMI.PvtReadTypes[(UInt32)ReadWriteType.FeaturesReporting_0D].insize];
                    Byte[] outData = new Byte[PrivateWMI.PvtReadTypes[(UInt32)ReadWriteType.FeaturesReporting_0D].outsize];

                    UInt32 hr = WMIDevice.ExecuteMethod((UInt32)PrivateWMI.Cmd.Read, (UInt32)ReadWriteType.FeaturesReporting_0D, inData, ref outData, out strError);


                    if ((hr == 0) && (String.Compare(strError, "PASS") == 0))
                    {
                        _bios2009 = (outData[0] & BIOS2009Flag) != 0;
                    }
                    else
                    {
                        _bios2009 = false;
                    }
                }
                return _bios2009;
            }
        }

        /// <summary>
        /// The numeric values double as indexes into the four-entry status table and as the type
        /// byte found in 0x1B device records, so they must stay 0 to 3.
        /// </summary>
        public enum WirelessType : byte
        {
            WLAN = 0,
            Bluetooth = 1,
            WWAN = 2,
            GPS = 3
        };

        //Command Types
        private enum ReadWriteType : uint
        {
            WirelessStatus_05 = 5,
            FeaturesReporting_0D = 13,  //(0x0D)
            WirelessDeviceInfo_1B = 27,
        };

        //Methods
        public static void getWrielessDeviceInfo()
        {
          	// Only the first of these constructors queries WMI; the other three reuse the static
          	// table it filled. A thrown query failure leaves this method before anything is
          	// printed.
          	WirelessDevice wlanDevice = new WirelessDevice(WirelessType.WLAN); 
            Console.WriteLine("WLAN present: " + (wlanDevice.Present ? "yes" : "no"));
            Console.WriteLine("WLAN enabled: " + (wlanDevice.Enabled ? "yes" : "no"));

            WirelessDevice wwanDevice = new WirelessDevice(WirelessType.WWAN); 
            Console.WriteLine("WWAN present: " + (wwanDevice.Present ? "yes" : "no"));
            Console.WriteLine("WWAN enabled: " + (wwanDevice.Enabled ? "yes" : "no"));

            WirelessDevice btDevice = new WirelessDevice(WirelessType.Bluetooth); 
            Console.WriteLine("Bluetooth present: " + (btDevice.Present ? "yes" : "no"));
            Console.WriteLine("Bluetooth enabled: " + (btDevice.Enabled ? "yes" : "no"));

            WirelessDevice gpsDevice = new WirelessDevice(WirelessType.GPS); 
            Console.WriteLine("GPS present: " + (gpsDevice.Present ? "yes" : "no"));
            Console.WriteLine("GPS enabled: " + (gpsDevice.Enabled ? "yes" : "no"));
        }

        /// <summary>
        /// Reads the 0x1B device info first, then writes it back with bytes 2 and 3 replaced. Bytes
        /// 0 and 1 of the write are copied from the read reply, so the read must come first and
        /// pass; a failed read is printed and nothing is written. off_on goes into byte 3 as given.
        /// </summary>
        public static void setWirelessDevice(byte off_on)
        {
           
            PrivateWMI WMIDevice = new PrivateWMI();
            UInt32 Command;
            UInt32 CmdType;
            Byte[] inData;
            Byte[] outData;
            String strError;

            
            Command = (uint)PrivateWMI.Cmd.Read;
            CmdType = (uint)ReadWriteType.WirelessDeviceInfo_1B;
            inData = new Byte[PrivateWMI.PvtReadTypes[CmdType].insize];
            outData = new Byte[PrivateWMI.PvtReadTypes[CmdType].outsize];
            UInt32 hr = WMIDevice.ExecuteMethod(Command, CmdType, inData, ref outData, out strError);

            // A reply with hr 0 but text other than "PASS" also lands here, and GetErrorCode is
            // then given 0.
            if ((hr != 0) || (String.Compare(strError, "PASS") != 0))
            {
                String strErrorstr = WMIDevice.GetErrorCode(hr);

                 // On a failed read, the command, both buffers and the decoded error are printed,
                 // and the method returns before any write.
                 Console.WriteLine("Command:" + Command + "  Command Type:" + CmdType +
                                    "  InData:" + BitConverter.ToString(inData, 0, inData.Length) +  
                                    "  OutData:" + BitConverter.ToString(outData, 0, outData.Length) +  
                                    "  Error:" + strErrorstr);
                return;
            }
            else
            {
                if (Program.DEBUG)
                    Console.WriteLine("Command:" + Command + "  Command Type:" + CmdType +
                                "  InData:" + BitConverter.ToString(inData, 0, inData.Length) +
                                "  OutData:" + BitConverter.ToString(outData, 0, outData.Length));
            }


            // The same command type 0x1B is reused for the write; only the command changes.
            Command = (uint)PrivateWMI.Cmd.Write;
            // The write buffers come from the write table, which can differ in size from the read
            // table, so inData is reallocated. It must hold at least four bytes for the
            // assignments below.
            inData = new Byte[PrivateWMI.PvtWriteTypes[CmdType].insize];
            Byte[] writeOutData = new Byte[PrivateWMI.PvtWriteTypes[CmdType].outsize];

            if (Program.DEBUG)
                Console.WriteLine("Command: 1 " + inData.Length + " ---- " + writeOutData.Length);
            // Bytes 0 and 1 are echoed from the read reply.
            inData[0] = outData[0];
            inData[1] = outData[1];
            // Byte 2 is always the constant 0xFE; only byte 3 varies with the caller's argument.
            inData[2] = 0xFE;
            inData[3] = off_on;

            if (Program.DEBUG)
                Console.WriteLine("Command: 2");

             // The reply goes into writeOutData, so outData still holds the earlier read reply.
             hr = WMIDevice.ExecuteMethod(Command, CmdType, inData, ref writeOutData, out strError);

             if (Program.DEBUG)
                 Console.WriteLine("Command: 3 ");

            // Only hr decides success here; the strError text from the write is not compared.
            if (hr != 0)
            {
                String strErrorstr = WMIDevice.GetErrorCode(hr);

                 Console.WriteLine("Command:" + Command + "  Command Type:" + CmdType +
                                    "  InData:" + BitConverter.ToString(inData, 0, inData.Length) + 
                                    "  Error:" + strErrorstr);
            }
            else
            {
                if (Program.DEBUG)
                    Console.WriteLine("Command:" + Command + "  Command Type:" + CmdType +
                                "  InData:" + BitConverter.ToString(inData, 0, inData.Length));


                 if (Program.DEBUG)
                     Console.WriteLine("Command: 4 ");
            }

           
        }


        /// <summary>
        /// Exposes Present and Enabled for one radio type, both backed by a status table shared
        /// across all instances.
        /// </summary>
        public class WirelessDevice
        {
            private WirelessType _deviceType;
            /// <summary>
            /// The table is static and filled once by the first constructor, so every later
            /// instance sees the same snapshot without querying again.
            /// </summary>
            private static wdStatus[] _status;
            private Boolean _newWLCmdSupported = false;
            private Boolean _newWLCmdSupportedIsSet = false;


            public bool Present
            {
                // The type's byte value indexes the table directly, so WLAN reads entry 0 and GPS
                // reads entry 3.
                get { return _status[(byte)_deviceType].Present; }
            }
            public bool Enabled
            {
                get { return _status[(byte)_deviceType].Enabled; }
            }

            public WirelessDevice(WirelessType devType)
            {
                _deviceType = devType;

                // The null check makes only the first construction run the WMI query; its
                // exceptions propagate to the caller.
                if (_status == null)
                    WirelessState();
            }

            private void WirelessState()
            {
                // All four entries start with every flag false, and any entry the reply does not
                // set stays that way.
                _status = new wdStatus[4];
                PrivateWMI WMIDevice = new PrivateWMI();
                byte[] inData;
                byte[] outData;
                UInt32 hr = 0;
                String strError = null;
                // The SMBIOS support bit picks between the per-device 0x1B layout and the older
                // packed 0x05 status word.
                if (!NewWwirelessCmdSupported)
                {
                    inData = new Byte[PrivateWMI.PvtReadTypes[(UInt32)ReadWriteType.WirelessStatus_05].insize];
                    outData = new Byte[PrivateWMI.PvtReadTypes[(UInt32)ReadWriteType.WirelessStatus_05].outsize];

                    hr = WMIDevice.ExecuteMethod((UInt32)PrivateWMI.Cmd.Read, (UInt32)ReadWriteType.WirelessStatus_05, inData, ref outData, out strError);

                    if ((hr == 0) && (String.Compare(strError, "PASS") == 0))
                    {
                        // BitConverter reads reply bytes 0 to 3 as one Int32. On a little-endian
                        // machine, byte 0 therefore supplies bits 0 to 7 and byte 1 supplies bits
                        // 8 to 15.
                        BitVector32 status = new BitVector32(BitConverter.ToInt32(outData, 0));

                        // The WLAN presence flag is bit 0, while its state bits start at bit 8
                        // (mask 0x100).
                        _status[(byte)Wireless.WirelessType.WLAN].Present = status[WLANPresent];
                        _status[(byte)Wireless.WirelessType.WLAN].Enabled = status[WLANState];
                        _status[(byte)Wireless.WirelessType.WLAN].WMIEnabled = status[WLANStateWMI];
                        _status[(byte)Wireless.WirelessType.WLAN].F10Enabled = status[WLANF10Setting];
                        _status[(byte)Wireless.WirelessType.WLAN].ButtonEnabled = status[WLANStateButton];

                        // The Bluetooth presence flag is bit 1, and its state bits start at bit 16
                        // (mask 0x10000).
                        _status[(byte)Wireless.WirelessType.Bluetooth].Present = status[BluetoothPresent];
                        _status[(byte)Wireless.WirelessType.Bluetooth].Enabled = status[BTState];
                        _status[(byte)Wireless.WirelessType.Bluetooth].WMIEnabled = status[BTStateWMI];
                        _status[(byte)Wireless.WirelessType.Bluetooth].F10Enabled = status[BTF10Setting];
                        _status[(byte)Wireless.WirelessType.Bluetooth].ButtonEnabled = status[BTStateButton];

                        // The WWAN presence flag is bit 2, and its state bits start at bit 24. The
                        // 0x05 path sets no GPS fields, so entry 3 stays all false.
                        _status[(byte)Wireless.WirelessType.WWAN].Present = status[WWANPresent];
                        _status[(byte)Wireless.WirelessType.WWAN].Enabled = status[WWANState];
                        _status[(byte)Wireless.WirelessType.WWAN].WMIEnabled = status[WWANStateWMI];
                        _status[(byte)Wireless.WirelessType.WWAN].F10Enabled = status[WWANF10Setting];
                        _status[(byte)Wireless.WirelessType.WWAN].ButtonEnabled = status[WWANStateButton];
                    }
                    else
                    {
                        throw new Exception("Private WMI command type 0x05 failed, error = " + hr);
                    }
                }
           
                else
                {
                    inData = new Byte[PrivateWMI.PvtReadTypes[(UInt32)ReadWriteType.WirelessDeviceInfo_1B].insize];
                    outData = new Byte[PrivateWMI.PvtReadTypes[(UInt32)ReadWriteType.WirelessDeviceInfo_1B].outsize];

                    hr = WMIDevice.ExecuteMethod((UInt32)PrivateWMI.Cmd.Read, (UInt32)ReadWriteType.WirelessDeviceInfo_1B, inData, ref outData, out strError);

                    if ((hr == 0) && (String.Compare(strError, "PASS") == 0))
                    {
                        BitVector32 status = new BitVector32(0);
                        // offset walks the device records. With two devices, the records are read
                        // at bytes 16 and 32, and their status words at bytes 27 and 43.
                        byte offset = WirelessDeviceListByte;
                        byte devCount = outData[WirelessDeviceCountByte];
                        byte devType;

                        // The count is capped at four, matching the table size. A reply claiming
                        // more throws before any record is read.
                        if (devCount > 4)
                            throw new Exception("Invalid wireless device count: " + devCount);

                        for (byte i = 0; i < devCount; i++)
                        {
                            // A record whose type byte is outside 0 to 3 is skipped, but offset
                            // still advances past it.
                            devType = outData[offset];
                            if (devType >= 0 && devType <= 3)
                            {
                                // The status word uses its own bit layout, with device state at
                                // bit 0, not the packed layout of the 0x05 reply.
                                status = new BitVector32(BitConverter.ToInt32(outData, offset + WirelessDeviceStatusByte));
                                // Being listed in the reply is what marks a device present; types
                                // absent from the list stay not present.
                                _status[devType].Present = true;
                                _status[devType].Enabled = status[DeviceState];
                                _status[devType].WMIEnabled = status[DeviceStateWMI];
                                _status[devType].F10Enabled = status[DeviceF10Setting];
                                _status[devType].ButtonEnabled = status[DeviceStateButton];
                            }
                            // Advancing by the fixed record size keeps each record aligned, so a
                            // four-device reply reads status words up to bytes 75 to 78.
                            offset += WirelessDeviceStructSize;
                        }
                    }
                    else
                    {
                        throw new Exception("Private WMI command type 0x1B failed, error = " + hr);
                    }
                }
            }

            /// <summary>
            /// Reads bit 0 of an SMBIOS byte. If the read fails, the old 0x05 command is used.
            /// </summary>
            private Boolean NewWwirelessCmdSupported
            {
                get
                {
                    if (!_newWLCmdSupportedIsSet)
                    {
                        byte support = 0;
                        if (SMBios.GetByte(0, 0, 14, ref support))
                            _newWLCmdSupported = (support & 0x01) != 0;
                        else
                            _newWLCmdSupported = false;
                    }
                    return _newWLCmdSupported;
                }
            }


            /// <summary>
            /// Holds the five flags decoded for one radio type; only Present and Enabled are
            /// exposed.
            /// </summary>
            private struct wdStatus
            {
                public Boolean Present;
                public Boolean Enabled;
                public Boolean WMIEnabled;
                public Boolean F10Enabled;
                public Boolean ButtonEnabled;
            }
        }

        /// <summary>
        /// CreateMask with no argument returns 1, and each chained call doubles the previous mask.
        /// These fields therefore name bits 0, 1, 2 and so on of the 0x05 status word, and their
        /// declaration order fixes the bit positions.
        /// </summary>
        private static int WLANPresent = BitVector32.CreateMask();
        private static int BluetoothPresent = BitVector32.CreateMask(WLANPresent);
        private static int WWANPresent = BitVector32.CreateMask(BluetoothPresent);
        private static int WLANAutoDisableSupported = BitVector32.CreateMask(WWANPresent);
        private static int WLANAutoDisableState = BitVector32.CreateMask(WLANAutoDisableSupported);
        private static int SeparateDeviceControl = BitVector32.CreateMask(WLANAutoDisableState);
        private static int WWANSupported = BitVector32.CreateMask(SeparateDeviceControl);
        private static int GPSSupported = BitVector32.CreateMask(WWANSupported);
        /// <summary>
        /// The chain reaches bit 8 here (0x100), the first bit of reply byte 1, which holds the
        /// WLAN state bits.
        /// </summary>
        private static int WLANState = BitVector32.CreateMask(GPSSupported);
        private static int WLANStateWMI = BitVector32.CreateMask(WLANState);
        private static int WLANF10Setting = BitVector32.CreateMask(WLANStateWMI);
        private static int WLANStateButton = BitVector32.CreateMask(WLANF10Setting);
        private static int WLANELinkStatus = BitVector32.CreateMask(WLANStateButton);
        private static int WLANPowerDownSupported = BitVector32.CreateMask(WLANELinkStatus);
        private static int WLANReserved6 = BitVector32.CreateMask(WLANPowerDownSupported);
        private static int WLANReserved7 = BitVector32.CreateMask(WLANReserved6);
        /// <summary>
        /// Bit 16 (0x10000) starts reply byte 2, which holds the Bluetooth state bits.
        /// </summary>
        private static int BTState = BitVector32.CreateMask(WLANReserved7);
        private static int BTStateWMI = BitVector32.CreateMask(BTState);
        private static int BTF10Setting = BitVector32.CreateMask(BTStateWMI);
        private static int BTStateButton = BitVector32.CreateMask(BTF10Setting);
        private static int BTReserved4 = BitVector32.CreateMask(BTStateButton);
        private static int BTReserved5 = BitVector32.CreateMask(BTReserved4);
        private static int BTReserved6 = BitVector32.CreateMask(BTReserved5);
        private static int BTReserved7 = BitVector32.CreateMask(BTReserved6);
        /// <summary>
        /// Bit 24 starts reply byte 3, which holds the WWAN state bits.
        /// </summary>
        private static int WWANState = BitVector32.CreateMask(BTReserved7);
        private static int WWANStateWMI = BitVector32.CreateMask(WWANState);
        private static int WWANF10Setting = BitVector32.CreateMask(WWANStateWMI);
        private static int WWANStateButton = BitVector32.CreateMask(WWANF10Setting);
        private static int WWANDisabledBySIM = BitVector32.CreateMask(WWANStateButton);
        /// <summary>
        /// A second chain restarts at bit 0 for the per-device status word of the 0x1B reply. It
        /// runs from DeviceState at 0x1 to DeviceSpecificDisabled at bit 8 (0x100).
        /// </summary>
        private static int DeviceState = BitVector32.CreateMask();
        private static int DeviceStateWMI = BitVector32.CreateMask(DeviceState);
        private static int DeviceF10Setting = BitVector32.CreateMask(DeviceStateWMI);
        private static int DeviceStateButton = BitVector32.CreateMask(DeviceF10Setting);
        private static int DeviceReserved4 = BitVector32.CreateMask(DeviceStateButton);
        private static int DeviceReserved5 = BitVector32.CreateMask(DeviceReserved4);
        private static int DeviceReserved6 = BitVector32.CreateMask(DeviceReserved5);
        private static int DeviceDisabledByOther = BitVector32.CreateMask(DeviceReserved6);
        private static int DeviceSpecificDisabled = BitVector32.CreateMask(DeviceDisabledByOther);
    }
}
