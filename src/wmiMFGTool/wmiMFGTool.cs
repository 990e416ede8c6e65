/*
 * Command-line entry point that matches the first argument against a fixed set of switches and
 * runs one job per call. The wireless, battery, power and temperature jobs go to other classes.
 * The warranty, SIM security and smart adapter jobs go through PrivateWMI.ExecuteMethod. With no
 * arguments it prints the usage lines. SIM_WWAN and smartAdapter work like Warranty: they size
 * buffers from a type table, run the command, and print either the result or the decoded error.
 */
using System;
using IXVEVO.DALVITIX.WMI;
using System.Management;

namespace wmiMFGTool
{
    class Program
    {
        public static String setupFile = "wmimfgtool.ini";
        /// <summary>
        /// Read by setWarrantyDate to print the raw command and buffers after a successful write;
        /// it starts out true.
        /// </summary>
        public static bool DEBUG = true;

        static int Main(string[] args)
        {
            BatteryControl bc = new BatteryControl();
            // Setup is loaded before the arguments are checked, so it also runs when only the
            // usage text is printed.
            bc.loadSetup();

            if (args.Length > 0)
            {
                // The first argument picks the job; /BATTERYCYCLE and /SETWARRANTY also read the
                // second. Unknown switches print nothing and the exit code is always 0.
                if (args[0].ToUpper().Equals("/GETWIRELESS", StringComparison.CurrentCultureIgnoreCase))
                {
                    Console.WriteLine("Wireless Devices state");                    
                    Wireless.getWrielessDeviceInfo();

                }
                else if (args[0].ToUpper().Equals("/ALLWLOFF", StringComparison.CurrentCultureIgnoreCase))
                {
                    Console.WriteLine("Setting all Wireless Devices to off");
                    Wireless.setWirelessDevice(0);

                }
                else if (args[0].ToUpper().Equals("/ALLWLON", StringComparison.CurrentCultureIgnoreCase))
                {
                    Console.WriteLine("Setting all Wireless Devices to on");
                    Wireless.setWirelessDevice(1);

                }
                else if (args[0].ToUpper().Equals("/BATTERYCYCLE", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Without a second argument battery 0 is used. Text that is not a number from
                    // 0 to 255 makes Convert.ToByte throw FormatException or OverflowException,
                    // which Main does not catch.
                    byte batIndex = (args.Length > 1) ? Convert.ToByte(args[1]) : (byte)0;
                    Console.WriteLine("Running battery cycle test on battery " + batIndex);
                    bc.BatteryCycleTest(batIndex);

                }
                else if (args[0].ToUpper().Equals("/GETBATTERYSTATE", StringComparison.CurrentCultureIgnoreCase))
                {
                    Console.WriteLine("Batteries state");
                    bc.getBatteriesState();

                }
                else if (args[0].ToUpper().Equals("/GETPOWERSTATE", StringComparison.CurrentCultureIgnoreCase))
                {
                    Console.WriteLine("System power state");
                    bc.SystemPowerState();

                }
                else if (args[0].ToUpper().Equals("/TEMPUPDATE", StringComparison.CurrentCultureIgnoreCase))
                {
                    Console.WriteLine("Triggering temperature update");
                    bc.triggerTemperatureUpdate();

                }
                else if (args[0].ToUpper().Equals("/GETWARRANTY", StringComparison.CurrentCultureIgnoreCase))
                {
                    // The label is printed even when getWarrantyDate returns "Error".
                    Console.WriteLine("Warranty start date : " + Warranty.getWarrantyDate());

                }
                else if (args[0].ToUpper().Equals("/SETWARRANTY", StringComparison.CurrentCultureIgnoreCase) && args.Length > 1)
                {
                    // Reached only when a date follows the switch; /SETWARRANTY on its own matches
                    // no branch at all.
                    Console.WriteLine("Setting warranty start date");
                    Warranty.setWarrantyDate(args[1]);

                }
                else if (args[0].ToUpper().Equals("/SIMSECURITYON", StringComparison.CurrentCultureIgnoreCase))
                {
                    Console.WriteLine("Setting SIM security on");
                    // The 1 or 0 becomes the first byte of the 4-byte input for write type 0x14.
                    SIM_WWAN.setSIMSecurity(1);

                }
                else if (args[0].ToUpper().Equals("/SIMSECURITYOFF", StringComparison.CurrentCultureIgnoreCase))
                {
                    Console.WriteLine("Setting SIM security off");
                    SIM_WWAN.setSIMSecurity(0);

                }
                else if (args[0].ToUpper().Equals("/SMARTADAPTER", StringComparison.CurrentCultureIgnoreCase))
                {
                    Console.WriteLine("Smart Adapter state");
                    smartAdapter.getSmartAdapterStatus();

                }
             
            }
            else
            {
                
                Console.WriteLine("Usage : wmiMFGTool.exe /GETWIRELESS");
                Console.WriteLine("Usage : wmiMFGTool.exe /ALLWLOFF");
                Console.WriteLine("Usage : wmiMFGTool.exe /ALLWLON");
                Console.WriteLine("Usage : wmiMFGTool.exe /BATTERYCYCLE [n]");
                Console.WriteLine("Usage : wmiMFGTool.exe /GETBATTERYSTATE");
                Console.WriteLine("Usage : wmiMFGTool.exe /GETPOWERSTATE");
                Console.WriteLine("Usage : wmiMFGTool.exe /TEMPUPDATE");
                Console.WriteLine("Usage : wmiMFGTool.exe /GETWARRANTY");
                Console.WriteLine("Usage : wmiMFGTool.exe /SETWARRANTY date");
                Console.WriteLine("Usage : wmiMFGTool.exe /SIMSECURITYON");
                Console.WriteLine("Usage : wmiMFGTool.exe /SIMSECURITYOFF");
                Console.WriteLine("Usage : wmiMFGTool.exe /SMARTADAPTER");
            }
            
            return (0);
        }

       

      
    }
    
    /// <summary>
    /// Writes the on/off byte for write type 0x14 and prints both buffers in hex, with the decoded
    /// error appended on failure.
    /// </summary>
    class SIM_WWAN
    {
        public static void setSIMSecurity(byte OnOff)
        {
            

            PrivateWMI hpWMI = new PrivateWMI();
            UInt32 bWrite = (uint)PrivateWMI.Cmd.Write;
            UInt32 bType = (uint)PrivateWMI.Write.SIMSecurity;
            Byte[] sendBuf = new byte[PrivateWMI.PvtWriteTypes[bType].insize];
            // Write type 0x14 has a 4-byte input and no output. Only byte 0 is set and the other
            // three stay zero, and with an empty readBuf ExecuteMethod uses its zero-output
            // variant.
            Byte[] readBuf = new byte[PrivateWMI.PvtWriteTypes[bType].outsize];
            String oSig;
            
            sendBuf[0] = OnOff;
      
            UInt32 err = hpWMI.ExecuteMethod(bWrite, bType, sendBuf, ref readBuf, out oSig);

            if (err == 0)
                Console.WriteLine("Command:" + bWrite + "  Command Type:" + bType + "  InData:" + BitConverter.ToString(sendBuf, 0, sendBuf.Length) + "  OutData:" + BitConverter.ToString(readBuf, 0, readBuf.Length));
            else
            {
                String Error;
                Error = hpWMI.GetErrorCode(err);
              
                Console.WriteLine("Command:" + bWrite + "  Command Type:" + bType + "  InData:" + BitConverter.ToString(sendBuf, 0, sendBuf.Length) + "  OutData:" + BitConverter.ToString(readBuf, 0, readBuf.Length) + "  Error:" + Error);
            }      
        }
    }

    class smartAdapter
    {
        /// <summary>
        /// Returns the first output byte of read type 0x0F (0 to 255) after printing its meaning,
        /// or -1 when the command fails; values of 4 and up get only the hex dump.
        /// </summary>
        public static int getSmartAdapterStatus()
        {            
            PrivateWMI hpWMI = new PrivateWMI();
            UInt32 bRead = (uint)PrivateWMI.Cmd.Read;
            UInt32 bType = (uint)PrivateWMI.Read.SmartAdapterStatus;
            Byte[] sendBuf = new byte[PrivateWMI.PvtReadTypes[bType].insize];
            // Read type 0x0F has no input and a 4-byte output, so the 4-byte variant runs and
            // readBuf is replaced by the returned array before readBuf[0] is checked.
            Byte[] readBuf = new byte[PrivateWMI.PvtReadTypes[bType].outsize];
            String oSig;

            UInt32 err = hpWMI.ExecuteMethod(bRead, bType, sendBuf, ref readBuf, out oSig);

            if (err == 0)
            {
                Console.WriteLine(" Smart Adapter Status : " + BitConverter.ToString(readBuf, 0, readBuf.Length));
                if (readBuf[0].Equals((byte)PrivateWMI.SmartAdapterStatus.SAS_NOTSUPPORTED))
                {
                    Console.WriteLine("The Smart Adapter feature is not supported on this product");
                }
                else if (readBuf[0].Equals((byte)PrivateWMI.SmartAdapterStatus.SAS_OK))
                {
                    Console.WriteLine("The Smart Adapter power rating meets system requirement");
                }
                else if (readBuf[0].Equals((byte)PrivateWMI.SmartAdapterStatus.SAS_HIGHWATTAGE))
                {
                    Console.WriteLine("The Smart Adapter power rating is below system requirement. System is running in reduced performance mode.");
                }
                else if (readBuf[0].Equals((byte)PrivateWMI.SmartAdapterStatus.SAS_LOWWATTAGE))
                {
                    Console.WriteLine("The Smart Adapter power rating is too small for the system. System is running from battery power");
                }
                return (Convert.ToInt32(readBuf[0]));
            }
            else
            {
                String Error;
                Error = hpWMI.GetErrorCode(err);

                Console.WriteLine("Command:" + bRead + "  Command Type:" + bType + "  InData:" + BitConverter.ToString(sendBuf, 0, sendBuf.Length) + "  OutData:" + BitConverter.ToString(readBuf, 0, readBuf.Length) + "  Error:" + Error);
            }
            // Reached only on a nonzero return code, since the success branch returns above.
            return (-1);
        }
    }
}
