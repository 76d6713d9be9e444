namespace PRIVIVAN.AlbeRix.Platform
{
    /// <summary>
    /// A message registered with IPlatformMessenger.RegisterMessage; NativeId is whatever the
    /// platform identifies it by.
    /// </summary>
    public class PlatformMessage
    {
        public string Name { get; private set; }

        public object NativeId { get; private set; }

        public PlatformMessage(string name, object nativeId)
        {
            Name = name;
            NativeId = nativeId;
        }
    }
}
