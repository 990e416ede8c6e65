/*
 * Reads and writes the warranty start date through PrivateWMI.ExecuteMethod, sizing buffers from
 * entry 0x10 of the read and write tables and printing the command, buffers and decoded error when
 * the call fails.
 */
using System;
using IXVEVO.DALVITIX.WMI;


namespace wmiMFGTool
{
    class Warranty
    {
        public static String getWarrantyDate()
        {
            String wsDate = "000000";
            PrivateWMI hpWMI = new PrivateWMI();

            UInt32 bRead = (uint)PrivateWMI.Cmd.Read;
            UInt32 bType = (uint)PrivateWMI.Read.WarrantyDate;
            Byte[] sendBuf = new byte[PrivateWMI.PvtReadTypes[bType].insize];
            // Read type 0x10 has no input and a 128-byte output, so ExecuteMethod uses its
            // 128-byte variant and replaces readBuf with the returned array.
            Byte[] readBuf = new byte[PrivateWMI.PvtReadTypes[bType].outsize];
            String oSig;

            UInt32 err = hpWMI.ExecuteMethod(bRead, bType, sendBuf, ref readBuf, out oSig);

            if (err == 0)
            {
                // Decodes the whole returned array, so the string is as long as that array,
                // including any bytes after the date.
                wsDate = System.Text.Encoding.ASCII.GetString(readBuf);
                
            }
            else
            {
                String Error;
                Error = hpWMI.GetErrorCode(err);
                Console.WriteLine("Command:" + bRead + "  Command Type:" + bType + "  InData:" + System.Text.Encoding.ASCII.GetString(sendBuf) + "  OutData:" + System.Text.Encoding.ASCII.GetString(readBuf) + "  Error:" + Error);
                // A failed read returns the literal "Error", which Main prints after its label.
                return("Error");
            }

          

            return (wsDate);

        }

        public static void setWarrantyDate(String wDate)
        {
                        
            PrivateWMI hpWMI = new PrivateWMI();
            UInt32 bWrite = (uint)PrivateWMI.Cmd.Write;
            UInt32 bType = (uint)PrivateWMI.Write.WarrantyStartDate;
            Byte[] sendBuf = new byte[PrivateWMI.PvtWriteTypes[bType].insize];
            // Write type 0x10 has no output, so readBuf stays empty and ExecuteMethod uses its
            // zero-output variant.
            Byte[] readBuf = new byte[PrivateWMI.PvtWriteTypes[bType].outsize];
            String oSig;

                   
            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
            // Replaces the 128-byte buffer from the table with the date's ASCII bytes, so the
            // request's Size field equals the string length; non-ASCII characters become '?'.
            sendBuf = enc.GetBytes(wDate);

            UInt32 err = hpWMI.ExecuteMethod(bWrite, bType, sendBuf, ref readBuf, out oSig);

            if (err == 0)
            {
                Console.WriteLine("Warranty Date set to " + wDate);

                if (Program.DEBUG)
                {
                    Console.WriteLine("Command:" + bWrite + "  Command Type:" + bType + "  InData:" + System.Text.Encoding.ASCII.GetString(sendBuf) + "  OutData:" + System.Text.Encoding.ASCII.GetString(readBuf));
                }
            }
            else
            {
                String Error;
                Error = hpWMI.GetErrorCode(err);
                Console.WriteLine("Command:" + bWrite + "  Command Type:" + bType + "  InData:" + System.Text.Encoding.ASCII.GetString(sendBuf) + "  OutData:" + System.Text.Encoding.ASCII.GetString(readBuf) + "  Error:" + Error);
               
            }
        }
    }
}
