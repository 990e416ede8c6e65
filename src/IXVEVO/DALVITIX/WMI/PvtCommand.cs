/*
 * Plain record of a private command: its numeric value, its name, and the table of types it
 * accepts.
 */
namespace IXVEVO.DALVITIX.WMI 
{
    public class PvtCommand
    {
        public string name;
        public uint value;
        public PvtCmdType[] types;

        public PvtCommand(uint cmdvalue, string cmdname, PvtCmdType[] cmdtypes)
        {
            value = cmdvalue;
            name = cmdname;
            types = cmdtypes;
        }
    }
}
