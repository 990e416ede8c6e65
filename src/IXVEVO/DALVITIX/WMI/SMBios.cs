using System;
using System.Management;

namespace IXVEVO.DALVITIX.WMI
{
    /// <summary>
    /// Reads the raw SMBIOS table blob once and looks up bytes and strings by structure type,
    /// instance and offset.
    /// </summary>
    public class SMBios
    {
        private const String WMINameSpace = @"\\.\root\wmi";
        private static byte[] _data = null;
        private static byte[] data
        {
            get
            {
                // Cached after the first successful query; if no instance is returned _data stays
                // null and the query runs again next time.
                if (null == _data)
                {
                    String SelectQuery = "Select * from MSSMBios_RawSMBiosTables";

                    try
                    {
                        ManagementScope SMBiosScope = new ManagementScope(WMINameSpace);
                        SMBiosScope.Connect();

                        ObjectQuery Query = new ObjectQuery(SelectQuery);
                        ManagementObjectSearcher Query_Searcher = new ManagementObjectSearcher(SMBiosScope, Query);

                        // Enumerate all properties of the query result.
                        ManagementObjectCollection Collection = Query_Searcher.Get();
                        foreach (ManagementObject mObj in Collection)
                        {
                            _data = (byte[])mObj["SMBiosData"];
                            break;
                        }
                    }
                    catch (ManagementException Err)
                    {
                        throw new Exception("WMI error occurred executing query \"" + SelectQuery 
                                                + "\": " + Err.Message);
                    }
                    catch (System.Exception Err)
                    {
                        throw new Exception("Error occurred executing query \"" + SelectQuery 
                                                + "\": " + Err.Message);
                    }
                }
                return (_data);
            }
        }
        /// <summary>
        /// Returns the start of the structure after the one at Current, or -1 at the end or when
        /// the length byte is 0.
        /// </summary>
        private static int GetNextType(int Current)
        {
            int index;
            // Calculate the index to the next SMBios table based on the current entry
            if (data[Current + 1] == 0)
                return (-1); // There is no string data present here; there is nothing
                             // we can do without more specific information.
            // Set index to start of BIOS data strings (add length to table header
            // as the length excludes the strings after the table)
            index = Current + data[Current + 1];
            // The BIOS data strings are terminated by two end bytes
            while (index < data.Length)
            {
                // Reads index+1 without a bounds check, so a blob ending in a single zero byte can
                // throw.
                if (data[index] == 0 && data[index+1] == 0)
                {
                    // End found, set index to next SMBios table
                    index += 2;
                    break;
                }
                index++;
            }
            if (index >= data.Length)
                return (-1);

            return (index);

        }
        public static bool GetByte(int Type, int Instance, int Offset, ref byte Data)
        {
            if (null != data)
            {
                int index;
                // Walks structures from the start; Instance counts down so 0 picks the first
                // match, 1 the second, and so on.
                for (index = 0; index != -1; index = GetNextType(index))
                {
                    if (data[index] == Type)
                    {
                        if (Instance-- <= 0)
                        {
                            Data = data[index+Offset];
                            return (true);
                        }
                    }
                }
            }
            // Couldn't find instance/type
            return (false);
        }
        public static bool GetString(int Type, int Instance, int Offset, ref String Data)
        {
            if (null != data)
            {
                int index;
                for (index = 0; index != -1; index = GetNextType(index))
                {
                    if (data[index] == Type)
                    {
                        if (Instance-- <= 0)
                        {
                            // The byte at Offset is a 1-based string number; strings follow the
                            // formatted area, each ending in a zero byte. For number 3 the loop
                            // skips two strings, and number 0 means that no string is present.
                            int Count = data[index+Offset];
                            if (Count == 0)
                                return (false);
                            int lth;
                            for (index += data[index+1], lth = 1; lth < Count; lth++)
                            {
                                while (index < data.Length && data[index] != 0)
                                    index++;
                                index++;
                            }
                            // A string number of 1 leaves index at the first string.
                            lth = 0;
                            while (data[index+lth] != 0)
                                lth++;

                            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
                            Data = enc.GetString(data, index, lth);
                            return (true);
                        }
                    }
                }
            }
            // Couldn't find instance/type
            return (false);
        }
    }
}
