/*
 * Runs a battery charge and discharge test through private WMI commands and the Windows power
 * status, and saves progress in a text control file. loadSetup fills the static settings from the
 * setup file. BatteryCycleTest then wakes every ScanTime milliseconds and calls initilizeTest and
 * then CycleBatteryFull or CycleBatteryPartial. Each step reads STATE through GetTestStatus, sends
 * charge, discharge and AC or DC commands through setBatteryState, and stores the next STATE
 * through SetTestStatus. All state sits in static fields shared by every instance, and the loop
 * ends once STATE becomes DONE.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using IXVEVO.DALVITIX.WMI;

namespace wmiMFGTool
{
    /// <summary>
    /// All settings and readings are static, so every instance reads and writes the same values.
    /// </summary>
    internal class BatteryControl
    {
        // Enum for SetBattery
        public enum SetBattery
        {
            /// <summary>
            /// These codes are sent as the state byte by setBatteryState, and getBatteriesState
            /// compares the bytes it reads back against them.
            /// </summary>
            Reset = 0,
            Charging = 1,
            Discharging = 2
        }
        // Enum for System Power
        public enum SetSystem
        {
            /// <summary>
            /// These values go through setSystemPowerState, which sends them as a battery state for
            /// index 99.
            /// </summary>
            ON_AC = 0,
            ON_DC = 1,
            BAT_PARK = 3
        }

        public static String BatteryActualState = "";
        /// <summary>
        /// Name of the current test step, read from the STATE line of the control file; the cycle
        /// methods choose their branch by it and BatteryCycleTest stops when it equals DONE.
        /// </summary>
        public static String BatteryTestState = "";
        /// <summary>
        /// Set from the hardware by getBatteryInfo, then replaced by the CYCLECOUNT line when
        /// GetTestStatus reads the control file.
        /// </summary>
        public static int BatteryCycleCount = 0;
        /// <summary>
        /// Charge in percent, 0 to 100, refreshed on each successful getBatteryInfo; every
        /// threshold test in the cycle methods compares against it.
        /// </summary>
        public static int BatteryCharge = 0;
        /// <summary>
        /// Set from the hardware by getBatteryInfo, then replaced by the SERIALNUMBER line of the
        /// control file in GetTestStatus.
        /// </summary>
        public static String BatterySerialNumber = "";
        /// <summary>
        /// Holds the last code from SystemPowerState: 0 on AC, 1 on battery, -1 unknown.
        /// </summary>
        public static int SystemState = 0;
        /// <summary>
        /// Milliseconds between scans; the setup file gives it in seconds, so ScanTime=30 becomes
        /// 30000. It divides chargeChangeTimeThreshold in BatteryCycleTest, so it must not be zero.
        /// </summary>
        public static int ScanTime = 30000;
        /// <summary>
        /// Milliseconds with no change in state or charge before the stall message appears; 5 * 60
        /// * 1000 is 300000.
        /// </summary>
        public static int chargeChangeTimeThreshold = 5 * 60 * 1000;
        /// <summary>
        /// Compared in upper case with FULL and PARTIAL; any other value runs neither cycle method.
        /// </summary>
        public static String testCycle = "Partial";

        /// <summary>
        /// The cycle methods refer to steps by position here, so reordering the entries changes
        /// which state follows which; entry 5 must stay DONE to match the literal that ends the
        /// loop.
        /// </summary>
        public static readonly string[] TestStatesFull = { "CHARGING1",
                                                    "DISCHARGING1",
                                                    "CHARGING2",
                                                    "DISCHARGING2",
                                                    "CHARGING3",
                                                    "DONE",
                                                    "LOCK"}; // 7 elements

        /// <summary>
        /// Same scheme for the partial test, where entry 4 is DONE.
        /// </summary>
        public static readonly string[] TestStatesPartial = { "CHARGING1",
                                                    "DISCHARGING1",
                                                    "CHARGING2",
                                                    "DISCHARGING2",
                                                    "DONE",
                                                    "LOCK"}; // 6 elements

        /// <summary>
        /// Charge levels in percent: the upper and lower charge levels end the first charge and the
        /// full-cycle discharge, and the park window between lowerParkValue and upperParkValue is
        /// where a test finishes.
        /// </summary>
        public static int upperChargeLevel = 95;
        public static int lowerChargeLevel = 5;
        public static int upperParkValue = 60;
        public static int lowerParkValue = 40;

        /// <summary>
        /// Relative path, so it resolves against the current directory; holds KEY=VALUE lines for
        /// STATE, SERIALNUMBER and CYCLECOUNT.
        /// </summary>
        public static String controlFile = "batteryControl.ini";

        public static String logFile = "battery.log";
        /// <summary>
        /// The leading backslash roots these paths at the current drive, so the flags folder must
        /// exist there before StreamWriter opens them.
        /// </summary>
        public static String runFile = @"\flags\batCycleRun.flg";
        public static String doneFile = @"\flags\batCycle.don";

        /// <summary>
        /// Sends write command type 36 with the first four input bytes set to 0xFF and any
        /// remaining bytes zero, and only reports the result on the console.
        /// </summary>
        public void triggerTemperatureUpdate()
        {
            PrivateWMI wmiNode = new PrivateWMI();
            uint cmd = (uint)PrivateWMI.Cmd.Write;
            uint cmdType = 36;
            // The command table entry for this type sets both buffer sizes, so each buffer matches
            // what ExecuteMethod expects for it.
            byte[] inData = new byte[PrivateWMI.PvtWriteTypes[cmdType].insize];
            byte[] outData = new byte[PrivateWMI.PvtWriteTypes[cmdType].outsize];
            string error;

            inData[0] = 0xff;
            inData[1] = 0xff;
            inData[2] = 0xff;
            inData[3] = 0xff;

            uint rc = wmiNode.ExecuteMethod(cmd, cmdType, inData, ref outData, out error);
            // A return code of 0 counts as success; buffers are printed then only in debug mode,
            // while a failure is always printed with the text from GetErrorCode.
            if (rc == 0)
            {
                if (Program.DEBUG)
                    Console.WriteLine("Command:" + cmd + "  Command Type:" + cmdType
                                + "  InData:" + BitConverter.ToString(inData, 0, inData.Length)
                                + "  OutData:" + BitConverter.ToString(outData, 0, outData.Length));
            }
            else
            {
                error = wmiNode.GetErrorCode(rc);
                Console.WriteLine("Command:" + cmd + "  Command Type:" + cmdType
                                + "  InData:" + BitConverter.ToString(inData, 0, inData.Length)
                                + "  OutData:" + BitConverter.ToString(outData, 0, outData.Length)
                                + "  Error:" + error);
            }
        }

        /// <summary>
        /// Reads command type 31 and prints a state line for batteries 0 and 1 from the first two
        /// output bytes.
        /// </summary>
        public void getBatteriesState()
        {
            PrivateWMI wmiNode = new PrivateWMI();
            uint cmd = (uint)PrivateWMI.Cmd.Read;
            uint cmdType = 31;
            byte[] inData = new byte[PrivateWMI.PvtReadTypes[cmdType].insize];
            byte[] outData = new byte[PrivateWMI.PvtReadTypes[cmdType].outsize];
            string error;
            uint rc = wmiNode.ExecuteMethod(cmd, cmdType, inData, ref outData, out error);

            if (rc == 0)
            {
                if (Program.DEBUG)
                    Console.WriteLine("Battery Status - Raw Data : " + BitConverter.ToString(outData, 0, outData.Length));
                for (int cnt = 0; cnt < 2; cnt++)
                {
                    // Each byte is matched against the SetBattery codes, and 255 is reported as
                    // not detected; any other value prints nothing for that battery.
                    if (outData[cnt].Equals((byte)SetBattery.Reset))
                        Console.WriteLine("Battery " + cnt + " - Reset");
                    else if (outData[cnt].Equals((byte)SetBattery.Charging))
                        Console.WriteLine("Battery " + cnt + " - Charging");
                    else if (outData[cnt].Equals((byte)SetBattery.Discharging))
                        Console.WriteLine("Battery " + cnt + " - Discharging");
                    else if (outData[cnt].Equals(255))
                        Console.WriteLine("Battery " + cnt + " - Not Detected");
                }
            }
            else
            {
                error = wmiNode.GetErrorCode(rc);
                Console.WriteLine("Command:" + cmd + "  Command Type:" + cmdType
                                + "  InData:" + BitConverter.ToString(inData, 0, inData.Length)
                                + "  OutData:" + BitConverter.ToString(outData, 0, outData.Length)
                                + "  Error:" + error);
            }
        }

        /// <summary>
        /// Converts the Windows battery fraction to a whole percent by truncation: 0.875 becomes
        /// 87. Any result above 100 is returned as 0.
        /// </summary>
        public int getBatteryChargeLevel()
        {
            System.Windows.Forms.PowerStatus pwrStatus = System.Windows.Forms.SystemInformation.PowerStatus;
            int retVal = (int)(pwrStatus.BatteryLifePercent * 100);
            if (retVal <= 100)
                return retVal;
            else
                return (0);
        }

        /// <summary>
        /// Holds one battery's decoded readings; getBatteryInfo fills a local instance and keeps
        /// only the cycle count and serial number beyond the call.
        /// </summary>
        public class BatteryInfo
        {
            public int DesignCapacity = 0;
            public int LastFullChargeCapacity = 0;
            public int RemainingCapacity = 0;
            public int MaxError = 0;
            public int CycleCount = 0;
            public int Temperature = 0;
            public int Voltage = 0;
            public int Current = 0;
            public int DesignVoltage = 0;
            public int StatusWord = 0;
            public int CellVoltage1 = 0;
            public int CellVoltage2 = 0;
            public int CellVoltage3 = 0;
            public int CellVoltage4 = 0;
            public string SerialNumber = "";
            public string Manufacturer = "";
            public string CTLabel = "";
        }

        /// <summary>
        /// Sends write command type 31 with the battery number in byte 0 and the state code in byte
        /// 1; setSystemPowerState reuses it with number 99.
        /// </summary>
        public void setBatteryState(byte BatteryNumber, byte State)
        {
            PrivateWMI wmiNode = new PrivateWMI();
            uint cmd = (uint)PrivateWMI.Cmd.Write;
            uint cmdType = 31;
            byte[] inData = new byte[PrivateWMI.PvtWriteTypes[cmdType].insize];
            byte[] outData = new byte[PrivateWMI.PvtWriteTypes[cmdType].outsize];
            string error;

            inData[0] = BatteryNumber;
            inData[1] = State;
            uint rc = wmiNode.ExecuteMethod(cmd, cmdType, inData, ref outData, out error);

            if (rc == 0)
            {
                Console.WriteLine("Battery " + BatteryNumber + " State set to " + State);
                if (Program.DEBUG)
                    Console.WriteLine("Command:" + cmd + "  Command Type:" + cmdType
                                + "  InData:" + BitConverter.ToString(inData, 0, inData.Length)
                                + "  OutData:" + BitConverter.ToString(outData, 0, outData.Length));
            }
            else
            {
                error = wmiNode.GetErrorCode(rc);
                Console.WriteLine("Command:" + cmd + "  Command Type:" + cmdType
                                + "  InData:" + BitConverter.ToString(inData, 0, inData.Length)
                                + "  OutData:" + BitConverter.ToString(outData, 0, outData.Length)
                                + "  Error:" + error);
            }
        }

        /// <summary>
        /// Reads command type 7 for one battery, decodes the fixed layout of the output, and copies
        /// the cycle count, serial number and current charge into the static fields.
        /// </summary>
        public void getBatteryInfo(int BatteryIndex)
        {
            PrivateWMI wmiNode = new PrivateWMI();
            uint cmd = (uint)PrivateWMI.Cmd.Read;
            uint cmdType = 7;
            byte[] inData = new byte[PrivateWMI.PvtReadTypes[cmdType].insize];
            byte[] outData = new byte[PrivateWMI.PvtReadTypes[cmdType].outsize];
            string error;

            // The index is truncated to one byte, so only 0 to 255 can be sent.
            inData[0] = (byte)BatteryIndex;
            BatteryInfo sBatteryInfo = new BatteryInfo();

            // On failure none of the static fields change, so callers keep using the values from
            // the last successful read.
            uint rc = wmiNode.ExecuteMethod(cmd, cmdType, inData, ref outData, out error);

            if (rc == 0)
            {
                // Only the two low bytes of this 4-byte buffer are ever written and the top two
                // stay zero, so each ToInt32 gives a 16-bit value from 0 to 65535. On a
                // little-endian machine, bytes 0x10 and 0x27 become 0x2710, which is 10000.
                byte[] dt = new byte[4];

                dt[0] = outData[0];
                dt[1] = outData[1];
                sBatteryInfo.DesignCapacity = BitConverter.ToInt32(dt, 0);

                dt[0] = outData[2];
                dt[1] = outData[3];
                sBatteryInfo.LastFullChargeCapacity = BitConverter.ToInt32(dt, 0);

                dt[0] = outData[4];
                dt[1] = outData[5];
                sBatteryInfo.RemainingCapacity = BitConverter.ToInt32(dt, 0);

                dt[0] = outData[6];
                dt[1] = outData[7];
                sBatteryInfo.MaxError = BitConverter.ToInt32(dt, 0);

                dt[0] = outData[8];
                dt[1] = outData[9];
                sBatteryInfo.CycleCount = BitConverter.ToInt32(dt, 0);
                BatteryCycleCount = sBatteryInfo.CycleCount;

                dt[0] = outData[10];
                dt[1] = outData[11];
                sBatteryInfo.Temperature = BitConverter.ToInt32(dt, 0);

                dt[0] = outData[12];
                dt[1] = outData[13];
                sBatteryInfo.Voltage = BitConverter.ToInt32(dt, 0);

                dt[0] = outData[14];
                dt[1] = outData[15];
                sBatteryInfo.Current = BitConverter.ToInt32(dt, 0);

                dt[0] = outData[16];
                dt[1] = outData[17];
                sBatteryInfo.DesignVoltage = BitConverter.ToInt32(dt, 0);

                dt[0] = outData[18];
                dt[1] = outData[19];
                sBatteryInfo.StatusWord = BitConverter.ToInt32(dt, 0);

                dt[0] = outData[20];
                dt[1] = outData[21];
                sBatteryInfo.CellVoltage1 = BitConverter.ToInt32(dt, 0);

                dt[0] = outData[22];
                dt[1] = outData[23];
                sBatteryInfo.CellVoltage2 = BitConverter.ToInt32(dt, 0);

                dt[0] = outData[24];
                dt[1] = outData[25];
                sBatteryInfo.CellVoltage3 = BitConverter.ToInt32(dt, 0);

                dt[0] = outData[26];
                dt[1] = outData[27];
                sBatteryInfo.CellVoltage4 = BitConverter.ToInt32(dt, 0);

                // The text fields are fixed-width ASCII slices: serial at offsets 28 to 43,
                // manufacturer at 44 to 61, and the label at 63 to 78. The bytes are decoded as
                // they stand, so any padding stays in the string.
                byte[] text = new byte[16];
                for (int cnt = 0; cnt < text.Length; cnt++)
                {
                    text[cnt] = outData[cnt + 28];
                }
                sBatteryInfo.SerialNumber = System.Text.Encoding.ASCII.GetString(text);
                BatterySerialNumber = sBatteryInfo.SerialNumber;

                byte[] text2 = new byte[18];
                for (int cnt = 0; cnt < text2.Length; cnt++)
                {
                    text2[cnt] = outData[cnt + 44];
                }
                sBatteryInfo.Manufacturer = System.Text.Encoding.ASCII.GetString(text2);

                byte[] text3 = new byte[16];
                for (int cnt = 0; cnt < text3.Length; cnt++)
                {
                    text3[cnt] = outData[cnt + 63];
                }
                sBatteryInfo.CTLabel = System.Text.Encoding.ASCII.GetString(text3);

                if (Program.DEBUG)
                    Console.WriteLine("Battery Cycle : " + sBatteryInfo.CycleCount + " Battery Serial # : " + sBatteryInfo.SerialNumber);

                // capture current charge %
                BatteryCharge = getBatteryChargeLevel();
                Console.WriteLine(BatteryCharge + "%");
            }
            else
            {
                error = wmiNode.GetErrorCode(rc);
                Console.WriteLine("Command:" + cmd + "  Command Type:" + cmdType
                                + "  InData:" + BitConverter.ToString(inData, 0, inData.Length)
                                + "  OutData:" + BitConverter.ToString(outData, 0, outData.Length)
                                + "  Error:" + error);
            }
        }

        /// <summary>
        /// File.AppendText creates the log file if it is missing; each line gets the same local
        /// timestamp in the file and on the console.
        /// </summary>
        public void AppendLogData(String logString)
        {
            DateTime myDateTime = DateTime.Now;

            using (StreamWriter sw = File.AppendText(logFile))
            {
                sw.WriteLine(myDateTime.ToString() + " - " + logString);
                Console.WriteLine(myDateTime.ToString() + " - " + logString);
            };
        }

        // Read the setup file
        public void loadSetup()
        {
            // If the setup file is missing, every setting keeps its default.
            if (File.Exists(Program.setupFile))
            {
                char[] delimiter = { '=' };
                String[] split = null;
                String Key;

                using (StreamReader reader = new StreamReader(Program.setupFile))
                while ((Key = reader.ReadLine()) != null)
                {
                    // Lines shorter than two characters and lines starting with ';' are skipped.
                    if (Key.Length < 2) continue;
                    if (Key.StartsWith(";")) continue;
                    // Keys match without regard to case, but neither side is trimmed, so a space
                    // around '=' stops the key from matching. Unknown keys are ignored, and a
                    // value that is not a number makes Convert.ToInt32 throw.
                    split = Key.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                    if (split[0].Equals("controlFile", StringComparison.CurrentCultureIgnoreCase))
                    {
                        controlFile = split[1];
                        continue;
                    }
                    if (split[0].Equals("logFile", StringComparison.CurrentCultureIgnoreCase))
                    {
                        logFile = split[1];
                        continue;
                    }
                    if (split[0].Equals("upperChargeLevel", StringComparison.CurrentCultureIgnoreCase))
                    {
                        upperChargeLevel = Convert.ToInt32(split[1]);
                        continue;
                    }
                    if (split[0].Equals("lowerChargeLevel", StringComparison.CurrentCultureIgnoreCase))
                    {
                        lowerChargeLevel = Convert.ToInt32(split[1]);
                        continue;
                    }
                    if (split[0].Equals("upperParkValue", StringComparison.CurrentCultureIgnoreCase))
                    {
                        upperParkValue = Convert.ToInt32(split[1]);
                        continue;
                    }
                    if (split[0].Equals("lowerParkValue", StringComparison.CurrentCultureIgnoreCase))
                    {
                        lowerParkValue = Convert.ToInt32(split[1]);
                        continue;
                    }
                    if (split[0].Equals("ScanTime", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The file gives seconds, stored here as milliseconds.
                        ScanTime = Convert.ToInt32(split[1]) * 1000;
                        continue;
                    }

                    if (split[0].Equals("DEBUG", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Convert.ToBoolean accepts true or false in any letter case and throws on
                        // other text.
                        Program.DEBUG = Convert.ToBoolean(split[1]);
                        continue;
                    }

                    if (split[0].Equals("chargeChangeTimeThreshold", StringComparison.CurrentCultureIgnoreCase))
                    {
                        chargeChangeTimeThreshold = Convert.ToInt32(split[1]) * 1000;
                        continue;
                    }

                    if (split[0].Equals("testCycle", StringComparison.CurrentCultureIgnoreCase))
                    {
                        testCycle = split[1];
                        continue;
                    }

                }
            }
        }

        /// <summary>
        /// Called on every scan, so it rereads the battery and clears the done flag each time; the
        /// run flag that BatteryCycleTest writes once, before the loop, stays until the test is done.
        /// </summary>
        public void initilizeTest(byte batIndex)
        {
            // Reading the battery first keeps the serial, cycle count and charge current, so a new
            // control file records them.
            getBatteryInfo(batIndex);
            if (File.Exists(doneFile))
            {
                File.Delete(doneFile);
            }

            // An existing control file is never reset here, so a file left with STATE=DONE makes
            // the next BatteryCycleTest finish at once.
            if (!File.Exists(controlFile))
            {
                using (StreamWriter sw = File.CreateText(controlFile))
                {
                    sw.WriteLine("STATE=CHARGING1");
                    sw.WriteLine("SERIALNUMBER=" + BatterySerialNumber);
                    sw.WriteLine("CYCLECOUNT=" + BatteryCycleCount);
                }
                AppendLogData(controlFile + " File created with default values");
            }
        }

        /// <summary>
        /// Refreshes the battery reading, then loads STATE, SERIALNUMBER and CYCLECOUNT from the
        /// control file. The file values replace the live serial and cycle count, while the live
        /// charge is kept for the log line.
        /// </summary>
        public void GetTestStatus(int BatteryIndex)
        {
            getBatteryInfo(BatteryIndex);
            if (File.Exists(controlFile))
            {
                using (StreamReader sr = File.OpenText(controlFile))
                {
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (Program.DEBUG)
                            Console.WriteLine(line);
                        // Keys are matched with case, and a line without '=' matches no key, so it
                        // is ignored.
                        string[] word = line.Split('=');
                        if (word[0].Equals("STATE"))
                        {
                            BatteryTestState = word[1];
                        }
                        else if (word[0].Equals("SERIALNUMBER"))
                        {
                            BatterySerialNumber = word[1];
                        }
                        else if (word[0].Equals("CYCLECOUNT"))
                        {
                            BatteryCycleCount = Convert.ToInt32(word[1]);
                        }
                    }
                };
                AppendLogData("Test Status : " + BatteryTestState + " Serial : " + BatterySerialNumber
                     + " Cycle : " + BatteryCycleCount + " Charge : " + BatteryCharge + " Battery : " + BatteryActualState);
            }
        }

        /// <summary>
        /// Rewrites the control file with only the STATE value changed; if the file is missing
        /// nothing is written and BatteryTestState keeps its old value.
        /// </summary>
        public void SetTestStatus(String status)
        {
            String contents = "";
            String updatedLine = "";

            if (File.Exists(controlFile))
            {
                if (Program.DEBUG)
                    Console.WriteLine("Set Test Status to : " + status);
                String[] lines = System.IO.File.ReadAllLines(controlFile);
                foreach (String line in lines)
                {
                    if (Program.DEBUG)
                        Console.WriteLine(line);
                    String[] word = line.Split('=');
                    if (word[0].Equals("STATE"))
                    {
                        // Every copy of the old value in the line is replaced, so STATE=CHARGING1
                        // set to DISCHARGING1 becomes STATE=DISCHARGING1.
                        updatedLine = line.Replace(word[1], status);
                        BatteryTestState = status;
                        contents += updatedLine + "\r\n";
                    }
                    else
                    {
                        contents += line + "\r\n";
                    }
                };
                // The whole file is rewritten with CRLF line endings and the other lines kept in
                // order.
                System.IO.File.WriteAllText(controlFile, contents);
            }
        }

        public void setSystemPowerState(byte state)
        {
            setBatteryState(99, state);
        }

        /// <summary>
        /// Steps the partial test once, based on the state stored in the file and the current
        /// charge. CHARGING1 charges on AC until the upper charge level, then moves to DISCHARGING1
        /// on DC. After that, a charge in the park window ends the test as DONE, a charge below it
        /// moves to CHARGING2, and a charge above it moves to DISCHARGING2. Example with the
        /// defaults: DISCHARGING1 at 70% becomes DISCHARGING2, and DISCHARGING2 at 55% becomes
        /// DONE. DONE or any unlisted state sends nothing and writes nothing.
        /// </summary>
        public void CycleBatteryPartial(byte BatteryIndex)
        {
            if (Program.DEBUG)
                Console.WriteLine(" Running Partial Cycle");
            GetTestStatus(BatteryIndex);
            if (BatteryTestState.Equals(TestStatesPartial[0]) && BatteryCharge < upperChargeLevel)
            {
                if (Program.DEBUG)
                    Console.WriteLine("//STATE=CHARGING1   AND Charge < 95% ...keep charging ");
                setSystemPowerState((byte)SetSystem.ON_AC);
                setBatteryState(BatteryIndex, (byte)SetBattery.Charging);
                SetTestStatus(TestStatesPartial[0]);
                return;
            }

            if (BatteryTestState.Equals(TestStatesPartial[0]) && BatteryCharge >= upperChargeLevel)
            {
                if (Program.DEBUG)
                    Console.WriteLine("//STATE=CHARGING1 or DISCHARGING1 AND  Charge >= 95%  ...now start discharging");
                setSystemPowerState((byte)SetSystem.ON_DC);
                setBatteryState(BatteryIndex, (byte)SetBattery.Discharging);
                SetTestStatus(TestStatesPartial[1]);
                return;
            }

            // This must come before the park checks below, so a charge still at or above the upper
            // charge level keeps DISCHARGING1 rather than moving to DISCHARGING2.
            if (BatteryTestState.Equals(TestStatesPartial[1]) && BatteryCharge >= upperChargeLevel)
            {
                if (Program.DEBUG)
                    Console.WriteLine("//STATE=DISCHARGING1  AND  Charge > 60%  ...continue discharging");
                setSystemPowerState((byte)SetSystem.ON_DC);
                setBatteryState(BatteryIndex, (byte)SetBattery.Discharging);
                SetTestStatus(TestStatesPartial[1]);
                return;
            }

            // Together the three groups cover every charge: inside the park window, below it, and
            // above it. So any of these three states always leaves through one of them.
            if ((BatteryTestState.Equals(TestStatesPartial[1]) || BatteryTestState.Equals(TestStatesPartial[2]) || BatteryTestState.Equals(TestStatesPartial[3])))
            {
                if (BatteryCharge >= lowerParkValue && BatteryCharge <= upperParkValue)
                {
                    if (Program.DEBUG)
                        Console.WriteLine("//IF STATE=DISCHARGING1 OR CHARGING2 OR DISCHARGING2  AND Charge >= 40%  AND Charge <= 60%");
                    setSystemPowerState((byte)SetSystem.ON_AC);
                    setBatteryState(99, (byte)SetBattery.Discharging);
                    SetTestStatus(TestStatesPartial[4]);
                    return;
                }
            }

            if ((BatteryTestState.Equals(TestStatesPartial[1]) || BatteryTestState.Equals(TestStatesPartial[2]) || BatteryTestState.Equals(TestStatesPartial[3])))
            {
                if (BatteryCharge < lowerParkValue)
                {
                    if (Program.DEBUG)
                        Console.WriteLine("//IF STATE=DISCHARGING1 or CHARGING2 or DISCHARGING2  AND Charge < 40%  ...set to Charge");
                    setSystemPowerState((byte)SetSystem.ON_AC);
                    setBatteryState(BatteryIndex, (byte)SetBattery.Charging);
                    SetTestStatus(TestStatesPartial[2]);
                    return;
                }
            }

            if ((BatteryTestState.Equals(TestStatesPartial[1]) || BatteryTestState.Equals(TestStatesPartial[2]) || BatteryTestState.Equals(TestStatesPartial[3])))
            {
                if (BatteryCharge > upperParkValue)
                {
                    if (Program.DEBUG)
                        Console.WriteLine("//IF STATE=DISCHARGING1 or CHARGING2 or DISCHARGING2   AND Charge > 60% ");
                    setSystemPowerState((byte)SetSystem.ON_DC);
                    setBatteryState(BatteryIndex, (byte)SetBattery.Discharging);
                    SetTestStatus(TestStatesPartial[3]);
                    return;
                }
            }
        }

        /// <summary>
        /// Steps the full test once. CHARGING1 charges to the upper charge level and DISCHARGING1
        /// drains to the lower charge level. CHARGING2 then charges until the charge is no longer
        /// below lowerParkValue, and a charge inside the park window in CHARGING2, DISCHARGING2 or
        /// CHARGING3 ends the test as DONE. Example with the defaults: 96% in CHARGING1 goes to
        /// DISCHARGING1, 5% goes to CHARGING2, and 40% gives DONE. State and charge pairs that no
        /// branch matches leave the hardware and the file unchanged.
        /// </summary>
        public void CycleBatteryFull(byte BatteryIndex)
        {
            if (Program.DEBUG)
                Console.WriteLine(" Running Full Cycle");
            GetTestStatus(BatteryIndex);

            // Only the battery is set to charge here; the system power state is not sent in this
            // branch.
            if (BatteryTestState.Equals(TestStatesFull[0]) && BatteryCharge < upperChargeLevel)
            {
                setBatteryState(BatteryIndex, (byte)SetBattery.Charging);
                SetTestStatus(TestStatesFull[0]);
                return;
            }

            if (BatteryTestState.Equals(TestStatesFull[0]) && BatteryCharge >= upperChargeLevel)
            {
                setSystemPowerState((byte)SetSystem.ON_DC);
                setBatteryState(BatteryIndex, (byte)SetBattery.Discharging);
                SetTestStatus(TestStatesFull[1]);
                return;
            }

            if (BatteryTestState.Equals(TestStatesFull[1]) && BatteryCharge > lowerChargeLevel)
            {
                setSystemPowerState((byte)SetSystem.ON_DC);
                setBatteryState(BatteryIndex, (byte)SetBattery.Discharging);
                SetTestStatus(TestStatesFull[1]);
                return;
            }

            if (BatteryTestState.Equals(TestStatesFull[1]) && BatteryCharge <= lowerChargeLevel)
            {
                setSystemPowerState((byte)SetSystem.ON_AC);
                setBatteryState(BatteryIndex, (byte)SetBattery.Charging);
                SetTestStatus(TestStatesFull[2]);
                return;
            }

            if (BatteryTestState.Equals(TestStatesFull[2]) && BatteryCharge < lowerParkValue)
            {
                setSystemPowerState((byte)SetSystem.ON_AC);
                setBatteryState(BatteryIndex, (byte)SetBattery.Charging);
                SetTestStatus(TestStatesFull[2]);
                return;
            }

            // This check must come before the CHARGING2 above-window branch: a charge inside the
            // window finishes the test, and only a higher charge goes on to DISCHARGING2.
            if ((BatteryTestState.Equals(TestStatesFull[2]) || BatteryTestState.Equals(TestStatesFull[3]) || BatteryTestState.Equals(TestStatesFull[4])) && BatteryCharge >= lowerParkValue && BatteryCharge <= upperParkValue)
            {
                setSystemPowerState((byte)SetSystem.ON_AC);
                setBatteryState(99, (byte)SetBattery.Discharging);
                SetTestStatus(TestStatesFull[5]);
                return;
            }

            if (BatteryTestState.Equals(TestStatesFull[2]) && BatteryCharge > upperParkValue)
            {
                setSystemPowerState((byte)SetSystem.ON_DC);
                setBatteryState(BatteryIndex, (byte)SetBattery.Discharging);
                SetTestStatus(TestStatesFull[3]);
                return;
            }

            if (BatteryTestState.Equals(TestStatesFull[3]) && BatteryCharge > upperParkValue)
            {
                setSystemPowerState((byte)SetSystem.ON_DC);
                setBatteryState(BatteryIndex, (byte)SetBattery.Discharging);
                SetTestStatus(TestStatesFull[3]);
                return;
            }

            if (BatteryTestState.Equals(TestStatesFull[3]) && BatteryCharge < lowerParkValue)
            {
                setSystemPowerState((byte)SetSystem.ON_AC);
                setBatteryState(BatteryIndex, (byte)SetBattery.Charging);
                SetTestStatus(TestStatesFull[4]);
                return;
            }
        }

        // Check the system state
        public int SystemPowerState()
        {
            // Maps the Windows power line status to 0 for AC, 1 for battery and -1 for unknown,
            // and stores the result in SystemState. Any other status returns the previous value.
            PowerStatus pwrStatus = SystemInformation.PowerStatus;

            if (pwrStatus.PowerLineStatus.Equals(PowerLineStatus.Online))
            {
                Console.WriteLine("System running on AC.");
                SystemState = 0;
            }
            else if (pwrStatus.PowerLineStatus.Equals(PowerLineStatus.Offline))
            {
                Console.WriteLine("System running on Battery.");
                SystemState = 1;
            }
            else if (pwrStatus.PowerLineStatus.Equals(PowerLineStatus.Unknown))
            {
                Console.WriteLine("System power state unknown.");
                SystemState = -1;
            }

            return (SystemState);
        }

        /// <summary>
        /// Runs one step right away, then repeats a step every ScanTime until the state is DONE. A
        /// step is initilizeTest followed by the cycle method that testCycle selects. While the
        /// test is running, the run flag marks it; when it ends, the done flag is written, the run
        /// flag removed, and the battery states printed.
        /// </summary>
        public void BatteryCycleTest(byte batIndex)
        {
            initilizeTest(batIndex);
            if (testCycle.ToUpper().Equals("FULL"))
                CycleBatteryFull(batIndex);
            else if (testCycle.ToUpper().Equals("PARTIAL"))
                CycleBatteryPartial(batIndex);

            String prevTestState = BatteryTestState;
            String chkTestState = BatteryTestState;

            int prevBatteryCharge = BatteryCharge;
            int chkBatteryCharge = BatteryCharge;

            // Integer division: with the defaults 300000 / 30000 = 10, so the stall message
            // appears after 11 scans in a row with the same state and charge.
            int sameChargeCounterThreshold = 1 + (chargeChangeTimeThreshold / ScanTime);
            int currSameChargeCounter = 0;

            // When the control file already says DONE, no run flag is written and the loop below
            // is skipped, so the done flag is written at once.
            if (!BatteryTestState.Equals("DONE"))
            {
                StreamWriter sw = new StreamWriter(runFile);
                sw.WriteLine("Battey cycle test running");
                sw.Close();
            }

            while (!BatteryTestState.Equals("DONE"))
            {
                // The loop waits first, so every step after the initial one runs ScanTime
                // milliseconds after the last.
                Thread.Sleep(ScanTime);
                initilizeTest(batIndex);
                if (testCycle.ToUpper().Equals("FULL"))
                    CycleBatteryFull(batIndex);
                else if (testCycle.ToUpper().Equals("PARTIAL"))
                    CycleBatteryPartial(batIndex);

                chkTestState = BatteryTestState;


                chkBatteryCharge = BatteryCharge;

                //check if battery is still charging or discharging
                if (chkTestState.Equals(prevTestState) && prevBatteryCharge == chkBatteryCharge)
                {
                    if (Program.DEBUG)
                        Console.WriteLine("prevTestState:{0}\n, newTestState:{1}\n, prevBatteryCharge:{2}\n, newBatteryCharge:{3}\n,sameChargeCounterThreshold:{4}\n,currSameChargeCounter:{5}\n", prevTestState, chkTestState, prevBatteryCharge, chkBatteryCharge, sameChargeCounterThreshold, currSameChargeCounter);
                    ++currSameChargeCounter;
                }
                else //reset to zero if the state is changed
                    currSameChargeCounter = 0;

                if (currSameChargeCounter >= sameChargeCounterThreshold)
                {
                    // The count restarts before the box is shown, so the message appears again
                    // after another full threshold of unchanged scans. MessageBox.Show blocks the
                    // loop until OK is pressed.
                    currSameChargeCounter = 0;
                    MessageBox.Show("Battery is unable to Charge or Discharge. " + Environment.NewLine +
                        "Please remove and then reinstall the battery. " + Environment.NewLine +
                        "Press OK to continue." + Environment.NewLine + "      (If you see this message again, please replace the battery.)");
                }

                // Each scan is compared with the one just before it, not with the first scan of
                // the run.
                prevTestState = chkTestState;
                prevBatteryCharge = chkBatteryCharge;
            }
            // Written only after the loop ends, and the run flag is removed after it.
            StreamWriter doneSw = new StreamWriter(doneFile);
            doneSw.WriteLine("Battey cycle test done");
            doneSw.Close();

            if (File.Exists(runFile))
            {
                File.Delete(runFile);
            }

            // Prints the final state of both batteries from the hardware.
            getBatteriesState();
        }
    }
}
