
/*
 * A list of operations taken from an ops tag, as held by timers and pgn responses.
 */
namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlOps : BaseXmlTypeCollection<BaseXmlTypeOp>
    {
        public static readonly string TagName = "ops";
    }
}
