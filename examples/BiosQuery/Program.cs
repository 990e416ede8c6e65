using System;
using IXVEVO.DALVITIX.WMI;

namespace BiosQuery
{
    /// <summary>
    /// Example caller of the BIOS-access library: prints the BIOS vendor and version from SMBIOS,
    /// then runs one private WMI command, both given in hex, sized from the PvtCommands table.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            String vendor = "";
            String version = "";

            // SMBIOS type 0: offsets 4 and 5 hold the string numbers of the vendor and the version.
            if (SMBios.GetString(0, 0, 4, ref vendor) && SMBios.GetString(0, 0, 5, ref version))
            {
                Console.WriteLine("BIOS Vendor : " + vendor);
                Console.WriteLine("BIOS Version : " + version);
            }
            else
                Console.WriteLine("No BIOS vendor and version in SMBIOS");

            if (args.Length < 2)
            {
                Console.WriteLine("Usage : BiosQuery.exe command type   (both in hex, e.g. 1 0F)");
                return (0);
            }

            UInt32 command = Convert.ToUInt32(args[0], 16);
            UInt32 cmdType = Convert.ToUInt32(args[1], 16);
            foreach (PvtCommand cmd in PrivateWMI.PvtCommands)
            {
                if (cmd.value != command || cmdType >= cmd.types.Length)
                    continue;

                PrivateWMI hpWMI = new PrivateWMI();
                Byte[] sendBuf = new byte[cmd.types[cmdType].insize];
                Byte[] readBuf = new byte[cmd.types[cmdType].outsize];
                String oSig;

                Console.WriteLine(cmd.name + " " + cmd.types[cmdType].name);
                UInt32 err = hpWMI.ExecuteMethod(command, cmdType, sendBuf, ref readBuf, out oSig);
                if (err == 0)
                    Console.WriteLine("OutData : " + BitConverter.ToString(readBuf, 0, readBuf.Length));
                else
                    Console.WriteLine("Error : " + hpWMI.GetErrorCode(err));
                return ((int)err);
            }

            Console.WriteLine("Unknown command " + args[0] + " or type " + args[1]);
            return (1);
        }
    }
}
