/*
 * Sends numbered command requests to a firmware interface exposed through WMI in the local
 * root\wmi namespace and returns the status code that comes back. Callers pick a command from Cmd
 * and a type number, size their input and output buffers from that type's entry in the per-command
 * tables, and pass both buffers to ExecuteMethod. ExecuteMethod wraps the input in a data-in
 * object that carries a fixed signature. It picks a method variant from the output buffer size,
 * invokes it on the first instance of the method class, and hands back the returned data,
 * signature and return code. GetErrorCode turns a return code into a readable line for logging.
 */
using System;
using System.Management;

namespace IXVEVO.DALVITIX.WMI
{
    /// <summary>
    /// Holds no per-object state: the tables and the signature are static readonly references, so
    /// every instance that callers create shares them, and an object is needed only to call
    /// ExecuteMethod and GetErrorCode.
    /// </summary>
    public class PrivateWMI
    {
        /// <summary>
        /// Both management classes that ExecuteMethod binds use this path, so changing it moves the
        /// data-in class as well as the method class.
        /// </summary>
        private const String WMINameSpace = @"\\.\root\wmi";
        /// <summary>
        /// Values placed in the request's Command field: Read and Write are 1 and 2, and the other
        /// commands sit in a separate range starting at 0x20000. PvtCommands pairs each value with
        /// a display name and its table of types.
        /// </summary>
        public enum Cmd:uint
        {
            /// <summary>
            /// Read and Write take their type numbers from the Read and Write enums below, and each
            /// type number is also an index into the matching table.
            /// </summary>
            Read               = 0x0001,
            Write              = 0x0002,
            /// <summary>
            /// Security and the commands after it have no type enum here, so their type numbers are
            /// the positions in their own tables.
            /// </summary>
            Security           = 0x20000,
            Flash              = 0x20001,
            Computrace         = 0x20002,
            PMCManagement      = 0x20003,
            SMCManagement      = 0x20004
        };
        /// <summary>
        /// Type numbers for Cmd.Read, and each value also indexes PvtReadTypes; WarrantyDate = 0x10
        /// picks entry 16, the warranty start date entry with a 128-byte output.
        /// </summary>
        public enum Read:uint
        {
            /// <summary>
            /// Indexes entry 15 of PvtReadTypes, which has no input and a 4-byte output whose first
            /// byte holds one of the SmartAdapterStatus codes.
            /// </summary>
            SmartAdapterStatus = 0x0F,
            WarrantyDate       = 0x10
        };
        /// <summary>
        /// Type numbers for Cmd.Write that index PvtWriteTypes. The same number can mean a
        /// different entry from Read, since 0x14 here picks entry 20, which has a 4-byte input and
        /// no output.
        /// </summary>
        public enum Write:uint
        {
            WarrantyStartDate  = 0x10,
            SIMSecurity        = 0x14
        };
        /// <summary>
        /// Codes found in the first output byte of read type 0x0F; getSmartAdapterStatus compares
        /// readBuf[0] against these four values and prints only a hex dump for anything else.
        /// </summary>
        public enum SmartAdapterStatus:byte
        {
            SAS_NOTSUPPORTED   = 0,
            SAS_OK             = 1,
            SAS_HIGHWATTAGE    = 2,
            SAS_LOWWATTAGE     = 3
        };
        /// <summary>
        /// Label of the placeholder at index 0 of the read, security and Computrace tables; the
        /// write table copies it through PvtReadTypes[0].name, so each of these tables keeps type
        /// numbers equal to indexes.
        /// </summary>
        public const String NoCmdType00 = "00: Not Implemented";
        /// <summary>
        /// Read types indexed by type number, where the hex prefix of each label equals the entry's
        /// position, so a new type has to be appended in order. The two numbers are the input and
        /// output sizes in bytes. ExecuteMethod chooses its variant from the output size: 4 selects
        /// the 4-byte variant, 128 the 128-byte one, and the 2-byte output of 0x24 also falls into
        /// the 4-byte tier.
        /// </summary>
        static public readonly PvtCmdType[] PvtReadTypes = {
                                        new PvtCmdType (NoCmdType00,                              0, 0),
                                        new PvtCmdType("01: Attached Display Devices",            0, 4),
                                        new PvtCmdType("02: HDD Temperature Trip Points",         0, 4),
                                        new PvtCmdType("03: Ambient Light Sensor",                0, 4),
                                        new PvtCmdType("04: Dock Status",                         0, 4),
                                        new PvtCmdType("05: Wireless Status",                     0, 4),
                                        new PvtCmdType("06: Brightness Control",                  0, 0),
                                        new PvtCmdType("07: Battery Information",                 1, 128),
                                        new PvtCmdType("08: Bezel Button/Hotkey Table",           0, 128),
                                        new PvtCmdType("09: KBC Hotkey Scancode",                 0, 4),
                                        new PvtCmdType("0A: KBC Hotkey Function",                 0, 4),
                                        new PvtCmdType("0B: MCE Remote Control",                  0, 4),
                                        new PvtCmdType("0C: KBC Last Bezel Button",               0, 4),
                                        new PvtCmdType("0D: Feature Reporting",                   0, 128),
                                        new PvtCmdType("0E: Wireless Device IDs",                 0, 128),
                                        new PvtCmdType("0F: Smart Adapter Status",                0, 4),
                                        new PvtCmdType("10: Warranty Start Date",                 0, 128),
                                        new PvtCmdType("11: VPRO Status",                         0, 4),
                                        new PvtCmdType("12: Blu-ray Support",                     0, 4),
                                        new PvtCmdType("13: Beanbag Status",                      0, 4),
                                        new PvtCmdType("14: WWAN Protection Feature Status",      0, 4),
                                        new PvtCmdType("15: Image Unbundling Flag",               0, 4),
                                        new PvtCmdType("16: LV 3 Cell Battery Status",            0, 4),
                                        new PvtCmdType("17: LED Status for Video Playback",       0, 4),
                                        new PvtCmdType("18: System Configuration Information",    0, 128),
                                        new PvtCmdType("19: WWAN Temp. Monitoring Trip Points",   0, 4),
                                        new PvtCmdType("1A: XPE MediaSmart Reboot Action",        0, 4),
                                        new PvtCmdType("1B: Wireless Device Info",                0, 128),
                                        new PvtCmdType("1C: PMC Calibration Data",                0, 128),
                                        new PvtCmdType("1D: Diagnostic Launch",                   0, 4),
                                        new PvtCmdType("1E: BIOS Update Status",                  0, 4),
                                        new PvtCmdType("1F: Battery Charge Control",              0, 4),
                                        new PvtCmdType("20: Panel Brightness Tables",             0, 128),
                                        new PvtCmdType("21: Current Panel Brightness",            4, 4),
                                        new PvtCmdType("22: QL/QW/F2 Policy",                     0, 4),
                                        new PvtCmdType("23: Preinstall process info",             0, 4),
                                        new PvtCmdType("24: temp Temperature trigger",             0, 2)
        };
        /// <summary>
        /// Write types, built entry by entry from the read labels, so index N here and in
        /// PvtReadTypes name the same feature and both tables need the same length. Static field
        /// initializers run in text order, and moving this table above PvtReadTypes would index a
        /// null array and fail type initialization. Every entry except 0x0A has an output size of
        /// 0, which sends those writes to ExecuteMethod's zero-output variant.
        /// </summary>
        static public readonly PvtCmdType[] PvtWriteTypes = {
                                        new PvtCmdType(PvtReadTypes[0].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[1].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[2].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[3].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[4].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[5].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[6].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[7].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[8].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[9].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[10].name,  4,    4),
                                        new PvtCmdType(PvtReadTypes[11].name, 12,    0),
                                        new PvtCmdType(PvtReadTypes[12].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[13].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[14].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[15].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[16].name,128,    0),
                                        new PvtCmdType(PvtReadTypes[17].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[18].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[19].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[20].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[21].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[22].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[23].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[24].name,128,    0),
                                        new PvtCmdType(PvtReadTypes[25].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[26].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[27].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[28].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[29].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[30].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[31].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[32].name,  0,    0),
                                        new PvtCmdType(PvtReadTypes[33].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[34].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[35].name,  4,    0),
                                        new PvtCmdType(PvtReadTypes[36].name,  4,    0),
        };
        /// <summary>
        /// Security types indexed by type number, with placeholders at 0x04, 0x06 and 0x15 keeping
        /// later entries aligned. Inputs go up to 1024 bytes; 0x13 and 0x1B expect 1024-byte
        /// outputs, and 0x14 is the only entry here whose 4096-byte output takes ExecuteMethod's
        /// largest variant.
        /// </summary>
        static public readonly PvtCmdType[] PvtSecurityTypes = {
                                        new PvtCmdType(NoCmdType00,                                 0,    0),
                                        new PvtCmdType("01: Get Secure I/F Schemes Supported",      0,    4),
                                        new PvtCmdType("02: Get Security BIOS WMI Version",         0,    4),
                                        new PvtCmdType("03: Get BIOS Security Support/Capability",  0,    4),
                                        new PvtCmdType("04: Not Implemented",                       0,    0),
                                        new PvtCmdType("05: Get BIOS Security Status",              6,    4),
                                        new PvtCmdType("06: Not Implemented",                       0,    0),
                                        new PvtCmdType("07: Set BIOS Pre-boot Authentication Data", 1024, 0),
                                        new PvtCmdType("08: Verify BIOS Pre-boot Authentication Data",1024,0),
                                        new PvtCmdType("09: Manage Pre-boot ProtectTools User",     1024, 0),
                                        new PvtCmdType("0A: Verify Pre-boot ProtectTools User",     128,  4),
                                        new PvtCmdType("0B: Set JavaCard Data",                     22,   0),
                                        new PvtCmdType("0C: Start PT-BIOS Secure Session",          0,    128),
                                        new PvtCmdType("0D: End PT-BIOS Secure Session",            64,   0),
                                        new PvtCmdType("0E: Start Update of Keys",                  64,   128),
                                        new PvtCmdType("0F: Complete Update of Keys",               64,   0),
                                        new PvtCmdType("10: Reset to K1/K2 Keys with Current Keys", 64,    0),
                                        new PvtCmdType("11: Get System Policy",                     0,    128),
                                        new PvtCmdType("12: Set System Policy",                     66,   0),
                                        new PvtCmdType("13: Get Authentication Status of BIOS Domain",0,  1024),
                                        new PvtCmdType("14: Get Pre-boot ProtectTools Users List",  0,    4096),
                                        new PvtCmdType("15: Not Implemented",                       0,    0),
                                        new PvtCmdType("16: Set/Change User/Token Credentials",     1024, 0),
                                        new PvtCmdType("17: Get Token Policy for All Users",        0,    128),
                                        new PvtCmdType("18: Set Token Policy",                      128,  0),
                                        new PvtCmdType("19: Get Password Policy",                   0,    128),
                                        new PvtCmdType("1A: Verify/Validate Windows Password",      1024, 0),
                                        new PvtCmdType("1B: Get List of Keyboard Layouts Supported",0,1024),
                                        new PvtCmdType("1C: Get IXVEVO SpareKey Features",              0,    4),
                                        new PvtCmdType("1D: Set IXVEVO SpareKey Features",              68,   0),
                                        new PvtCmdType("1E: Get Auth.Next System Capabilities",     0,    128),
                                        new PvtCmdType("1F: Reset to K1/K2 Keys with Physical Presence",0, 0),
                                        new PvtCmdType("20: Force End a PT-BIOS Secure Session",    64,   0),
                                        new PvtCmdType("21: Manage Pre-boot ProtectTools User",     1024, 0),
                                        new PvtCmdType("22: Get Per-User Token Policy",             128,  128),
                                        new PvtCmdType("23: Clear System Policy",                   0,    0)
        };
        /// <summary>
        /// Flash types. Unlike the read table, index 0 here is a real command. Type 0x04 expects
        /// 4096 bytes back, so it uses the largest variant. Type 0x05 sends 4096 bytes and expects
        /// nothing, so it uses the zero-output variant.
        /// </summary>
        static public readonly PvtCmdType[] PvtFlashTypes = {
                                        new PvtCmdType("00: Read Flash-in-Progress Bit",            0, 4),
                                        new PvtCmdType("01: Set Flash-in-Progress Bit",             0, 0),
                                        new PvtCmdType("02: Clear Flash-in-Progress Bit",           0, 0),
                                        new PvtCmdType("03: Query System Flash ROM",                128, 128),
                                        new PvtCmdType("04: Read System Flash ROM",                 128,4096),
                                        new PvtCmdType("05: Write System Flash ROM",                4096, 0),
                                        new PvtCmdType("06: Query System Flash ucode",              128, 128)
        };
        /// <summary>
        /// Computrace types, with a placeholder at index 0; types 02 and 03 send a 4-byte input and
        /// expect no output.
        /// </summary>
        static public readonly PvtCmdType[] PvtComputraceTypes = {
                                        new PvtCmdType (NoCmdType00,                            0, 0),
                                        new PvtCmdType("01: Get Theft Recovery Status",         0, 4),
                                        new PvtCmdType("02: Activate Theft Recovery",           4, 0),
                                        new PvtCmdType("03: Deactivate Theft Recovery",         4, 0)
        };
        /// <summary>
        /// PMC management types starting with a real command at index 0; only type 02 sends input,
        /// 8 bytes, and expects no output.
        /// </summary>
        static public readonly PvtCmdType[] PvtPMCTypes = {
                                        new PvtCmdType("00: PMC Capabilities",                  0,   128),
                                        new PvtCmdType("01: Get PMC Data",                      0,   128),
                                        new PvtCmdType("02: Set PMC Configuration",             8,   0)
        };
        /// <summary>
        /// SMC management types; type 00 returns 4 bytes and the rest return 128, with only type 03
        /// sending a 4-byte input.
        /// </summary>
        static public readonly PvtCmdType[] PvtSMCTypes = {
                                        new PvtCmdType("00: SMC File Version",                  0,  4),
                                        new PvtCmdType("01: SMC Capabilities",                  0,  128),
                                        new PvtCmdType("02: Get Key Usage State",               0,  128),
                                        new PvtCmdType("03: Get SMC Log",                       4,  128)
        };
        /// <summary>
        /// Pairs each Cmd value with a display name and its type table, so a command value leads to
        /// the labels and sizes of all its types. Every table it names is declared above it, for
        /// the same text-order reason as PvtWriteTypes.
        /// </summary>
        static public readonly PvtCommand[] PvtCommands = {
                                new PvtCommand((uint)Cmd.Read,        "Read",       PvtReadTypes ),
                                new PvtCommand((uint)Cmd.Write,       "Write",      PvtWriteTypes),
                                new PvtCommand((uint)Cmd.Security,    "Security",   PvtSecurityTypes),
                                new PvtCommand((uint)Cmd.Flash,       "Flash",      PvtFlashTypes),
                                new PvtCommand((uint)Cmd.Computrace,  "Computrace", PvtComputraceTypes),
                                new PvtCommand((uint)Cmd.PMCManagement,"PMC Management",PvtPMCTypes),
                                new PvtCommand((uint)Cmd.SMCManagement,"SMC Management",PvtSMCTypes)
        };

        /// <summary>
        /// Messages indexed directly by the return code from ExecuteMethod. The 55 entries cover
        /// codes 0x00 to 0x36, with filler lines for unassigned codes so that each position still
        /// equals its code.
        /// </summary>
        static public readonly String[] ErrorCodes = {
                                        "00h: Command completed successfully",
                                        "01h: Data pending",
                                        "02h: Invalid signature",
                                        "03h: Invalid command value",
                                        "04h: Invalid command type",
                                        "05h: Invalid data size",
                                        "06h: Invalid command parameter",
                                        "07h: Secure/encrypted command required",
                                        "08h: No secure session established",
                                        "09h: Secure session already established",
                                        "0Ah: Secure session failed",
                                        "0Bh: Other permission/authentication failed",
                                        "0Ch: Invalid username ",
                                        "0Dh: Hardware error" ,
                                        "0Eh: Invalid administrator password",
                                        "0Fh: Invalid number of bytes to read/write from/to flash",
                                        "10h: Invalid offset for flash read/write",
                                        "11h: Invalid flash interface version",
                                        "12h: Invalid flash checksum",
                                        "13h: Flash already in progress",
                                        "14h: Flash-in-progress not set",
                                        "15h: Unkown error",
                                        "16h: Unkown error",
                                        "17h: Unkown error",
                                        "18h: Unkown error",
                                        "19h: Unkown error",
                                        "1Ah: Unkown error",
                                        "1Bh: Unkown error",
                                        "1Ch: Generic/other error",
                                        "1Dh: Unkown error",
                                        "1Eh: Unkown error",
                                        "1Fh: Unkown error",
                                        "20h: Theft recovery key already activated",
                                        "21h: Invalid theft recovery key",
                                        "22h: Retry count exceeded",
                                        "23h: Theft recovery key does not match",
                                        "24h: User name already exists",
                                        "25h: User(s) not present",
                                        "26h: Auth.Next System policy not set",
                                        "27h: BIOS Domain not enabled",
                                        "28h: BIOS Admin password does not meet password policy requirements",
                                        "29h: Windows user password cannot be verified at BIOS domain",
                                        "2Ah: Unkown error",
                                        "2Bh: Unkown error",
                                        "2Ch: Unkown error",
                                        "2Dh: Unkown error",
                                        "2Eh: Unkown error",
                                        "2Fh: Unkown error",
                                        "30h: Auth.Next Token policy not set",
                                        "31h: IXVEVO SpareKey override policy not set",
                                        "32h: User count exceeded",
                                        "33h: Keyboard layout supplied is not supported by the BIOS",
                                        "34h: Battery not available",
                                        "35h: Embedded controller unable to perform the command",
                                        "36h: Embedded controller unable to perform the command as a battery control operation is in progress"
        };
        /// <summary>
        /// Written into the Sign field of every request that ExecuteMethod builds.
        /// </summary>
        static readonly byte [] InSignature = {(byte)'S', (byte)'E', (byte)'C', (byte)'U'};

        /// <summary>
        /// Maps a return code to its message and sends anything past the table to a generic line
        /// that embeds the code; for example, ExecuteMethod's fallback 0xffff produces
        /// "(65535)Invalid Private WMI error code".
        /// </summary>
        public string GetErrorCode (UInt32 Code)
        {
            // A UInt32 cannot be negative, so this single upper bound keeps the index in range;
            // 0x36 (54) is the last code with its own line.
            if (Code >= ErrorCodes.Length)
                return "(" + Code + ")Invalid Private WMI error code";

            return (ErrorCodes[Code]);
        }

        /// <summary>
        /// Runs one command and returns the firmware return code, where 0 means success as in
        /// ErrorCodes. OutData must not be null, since its length is read before the try. A zero
        /// length means nothing is copied back, and any other length means the reference is
        /// replaced by the returned array. OutSig receives the returned signature as ASCII text.
        /// </summary>
        public UInt32 ExecuteMethod (UInt32 Command, UInt32 CmdType,
                    byte[] InData, ref byte [] OutData, out String OutSig)
        {
            byte[] sign  = new byte [4];
            // Stays at this value when no instance is found or an exception is caught, so callers
            // see a nonzero code that GetErrorCode reports as invalid.
            UInt32 error = 0xffff; //Unknown Error
            String methodName;
            // Set before the try so the out parameter has a value even when the call fails.
            OutSig = "";
            // Picks the smallest variant whose buffer holds the expected output: 0 bytes, up to 4,
            // up to 128, up to 1024, and otherwise 4096. A 128-byte warranty read takes the third
            // branch and a 2-byte read the second, while anything over 4096 still gets the 4096
            // variant.
            if (OutData.GetLength(0) == 0)
                methodName = "hpqBIOSInt0";
            else if (OutData.GetLength(0) <= 4)
                methodName = "hpqBIOSInt4";
            else if (OutData.GetLength(0) <= 128)
                methodName = "hpqBIOSInt128";
            else if (OutData.GetLength(0) <= 1024)
                methodName = "hpqBIOSInt1024";
            else 
                methodName = "hpqBIOSInt4096";
            try
            {
            // Binds the method class with no context, an unlimited timeout and amended qualifiers
            // enabled, so a slow provider is waited on without limit.
            ManagementClass InstClass = 
                                new ManagementClass(WMINameSpace, "hpqBIntM", 
                                new ObjectGetOptions( null, TimeSpan.MaxValue, true )); 
            // Filled in locally as the structured value of the method's InData parameter.
            ManagementClass InSig = new ManagementClass (WMINameSpace, "hpqBDataIn", null);
            /***********************************/
            /* Prepare input structure         */
            /***********************************/
            InSig ["Command"]      = Command;
            // CommandType carries the table index, for example 0x10 for the warranty date read.
            InSig ["CommandType"]  = CmdType;
            InSig ["Sign"]         = InSignature;
            // Size follows the actual InData length rather than the table's input size, so a
            // caller that swaps in a differently sized array, as setWarrantyDate does, reports
            // that array's length.
            InSig ["Size"]         = InData.GetLength(0);
            InSig ["hpqBData"]     = InData;

            /***********************************/
            /* Prepare input parameters        */
            /***********************************/
            ManagementBaseObject inParams = InstClass.GetMethodParameters(methodName);
            // The parameter object comes from the same method name that is invoked below; a
            // mismatch between the two would give a different parameter set.
            inParams ["InData"]    = InSig;

            /***********************************/
            /* Execute method                  */
            /***********************************/
            foreach (ManagementObject obj in InstClass.GetInstances())
            {
                // Only the first instance is used, because the break below ends the loop; with no
                // instances the body never runs and the fallback code is returned.
                ManagementBaseObject outParams = obj.InvokeMethod(methodName, inParams, null);
                // The returned signature, return code and data come back as properties of one
                // embedded object held in the OutData parameter.
                ManagementBaseObject outSig    = (ManagementBaseObject) outParams.GetPropertyValue("OutData");
                sign = (Byte[])outSig["Sign"];
                // Unboxing to UInt32 needs the property to be stored as exactly that type. Any
                // other type throws InvalidCastException before error is assigned, so the fallback
                // 0xffff remains.
                error = (UInt32)outSig["rwReturnCode"];
                // Callers that expect no output keep their own empty array; for all others the
                // returned Data array replaces theirs, whatever its length.
                if (OutData.GetLength(0) > 0)
                    OutData = (Byte[])outSig["Data"];
                break;
            }
            {
                System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
                // ASCIIEncoding turns any byte above 0x7F into '?' when decoding the signature.
                OutSig = enc.GetString(sign);
            }
            }
            catch(ManagementException err)
            {
                // WMI-specific failures are passed to DebugMessage, and the method still returns
                // normally with the fallback code.
                DebugMessage("ExecuteMethod WMI error " + err.Message + " occurred, command = " + Command.ToString() + 
                            " type = " + CmdType.ToString());
            }
            catch(System.Exception err)
            {
                // All other exceptions, including casts that fail above, end here as well, so no
                // exception escapes once the try has started.
                DebugMessage("ExecuteMethod error " + err.Message + " occurred, command = " + Command.ToString() + 
                            " type = " + CmdType.ToString());
            }
            return (error);
        }// ExecuteMethod()
       private void DebugMessage(String Message)
       {
       }

    }//PrivateWMI
}
