/*
 * Plain record of one private command type: its name and the byte sizes of its input and output
 * buffers.
 */
namespace IXVEVO.DALVITIX.WMI 
{
    public class PvtCmdType
    {
        public string name;
        public uint insize;
        public uint outsize;

        public PvtCmdType(string cmdname, uint inputsize, uint outputsize)
        {
            name = cmdname;
            insize = inputsize;
            outsize = outputsize;
        }
    }
}
