// Stand-in for the laptop BIOS behind WMI: the device is a text file named by the environment
// variable WMI_DEVICE_FILE, one key=value a line, ';' starting a comment, bytes in hex as
// BitConverter.ToString prints them (01-0A-FF).
//   SMBIOS=<bytes>          the raw SMBIOS table (MSSMBios_RawSMBiosTables.SMBiosData)
//   <command>.<type>=<bytes> hpqBIntM's answer to that command and type (hex, e.g. 1.1B)
//   <command>.<type>=!<code> the return code (hex) to answer instead
// A write (command 2) without a '!' line is stored as 2.<type>=<bytes sent>. Without the file,
// hpqBIntM has no instance.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace System.Management
{
    internal static class BiosDevice
    {
        private const string MethodClass = "hpqBIntM";
        private const string MethodPrefix = "hpqBIOSInt";
        private const uint WriteCommand = 2;
        private const uint InvalidCommandType = 4;

        private static string FilePath
        {
            get { return Environment.GetEnvironmentVariable("WMI_DEVICE_FILE"); }
        }

        internal static List<ManagementObject> Instances(string className)
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            if (String.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
                return instances;

            ManagementObject instance = new ManagementObject();
            instance.ClassName = className;
            if (className.Equals(MethodClass, StringComparison.OrdinalIgnoreCase))
                instances.Add(instance);
            else if (className.Equals("MSSMBios_RawSMBiosTables", StringComparison.OrdinalIgnoreCase))
            {
                string table = Find(File.ReadAllLines(FilePath), "SMBIOS");
                if (table != null)
                {
                    instance["SMBiosData"] = ToBytes(table);
                    instances.Add(instance);
                }
            }
            return instances;
        }

        /// <summary>
        /// Runs hpqBIOSInt0/4/128/1024/4096: the number is the size of the Data returned.
        /// </summary>
        internal static ManagementBaseObject Invoke(string className, string methodName, ManagementBaseObject inParameters)
        {
            if (!className.Equals(MethodClass, StringComparison.OrdinalIgnoreCase) || !methodName.StartsWith(MethodPrefix))
                throw new ManagementException("Invalid method");

            byte[] data = new byte[Int32.Parse(methodName.Substring(MethodPrefix.Length))];
            ManagementBaseObject request = (ManagementBaseObject)inParameters["InData"];
            uint command = Convert.ToUInt32(request["Command"]);
            string key = command.ToString("X") + "." + Convert.ToUInt32(request["CommandType"]).ToString("X");
            string[] lines = File.ReadAllLines(FilePath);
            string reply = Find(lines, key);
            uint code = 0;

            if (reply != null && reply.StartsWith("!"))
                code = Convert.ToUInt32(reply.Substring(1), 16);
            else if (command == WriteCommand)
                Store(lines, key, (byte[])request["hpqBData"]);
            else if (reply != null)
            {
                byte[] given = ToBytes(reply);
                Array.Copy(given, data, Math.Min(given.Length, data.Length));
            }
            else
                code = InvalidCommandType;

            ManagementBaseObject outData = new ManagementBaseObject();
            outData["Sign"] = Encoding.ASCII.GetBytes(code == 0 ? "PASS" : "FAIL");
            outData["rwReturnCode"] = code;
            outData["Data"] = data;
            ManagementBaseObject outParameters = new ManagementBaseObject();
            outParameters["OutData"] = outData;
            return outParameters;
        }

        /// <summary>
        /// Index of the line for key, or -1; command and type keys compare as numbers, so 1.0F
        /// and 1.f are the same key.
        /// </summary>
        private static int IndexOf(string[] lines, string key)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Split(';')[0];
                int equals = line.IndexOf('=');
                if (equals > 0 && SameKey(line.Substring(0, equals).Trim(), key))
                    return i;
            }
            return -1;
        }

        private static bool SameKey(string a, string b)
        {
            string[] x = a.Split('.');
            string[] y = b.Split('.');
            uint xc, xt, yc, yt;
            if (x.Length == 2 && y.Length == 2 && TryHex(x[0], out xc) && TryHex(x[1], out xt) && TryHex(y[0], out yc) && TryHex(y[1], out yt))
                return xc == yc && xt == yt;
            return a.Equals(b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryHex(string text, out uint value)
        {
            return UInt32.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out value);
        }

        private static string Find(string[] lines, string key)
        {
            int i = IndexOf(lines, key);
            if (i < 0)
                return null;
            string line = lines[i].Split(';')[0];
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        private static void Store(string[] lines, string key, byte[] sent)
        {
            List<string> updated = new List<string>(lines);
            string line = key + "=" + BitConverter.ToString(sent);
            int i = IndexOf(lines, key);
            if (i < 0)
                updated.Add(line);
            else
                updated[i] = line;
            File.WriteAllLines(FilePath, updated.ToArray());
        }

        private static byte[] ToBytes(string hex)
        {
            if (hex.Length == 0)
                return new byte[0];
            string[] parts = hex.Split('-');
            byte[] bytes = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                bytes[i] = Convert.ToByte(parts[i].Trim(), 16);
            return bytes;
        }
    }
}
