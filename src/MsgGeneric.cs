namespace Duml
{
    // Base of a device class: the parser it sends through and the addresses it talks between.
    public class MsgGeneric
    {
        public MsgParser msgParser;
        public string src;
        public string dst;

        public MsgGeneric(MsgParser msgParser, string src, string dst)
        {
            this.msgParser = msgParser;
            this.src = src;
            this.dst = dst;
        }
    }
}
