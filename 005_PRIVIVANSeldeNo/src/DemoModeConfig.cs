/*
 * Plain settable settings for a demo mode: name, description, server and communication channel
 * size.
 */
namespace PRIVIVAN.SeldeNo
{
    public class DemoModeConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Server { get; set; }
        public int ComChannelSize { get; set; }
    }
}
