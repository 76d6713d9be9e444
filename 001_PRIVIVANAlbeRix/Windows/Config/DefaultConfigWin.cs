namespace PRIVIVAN.AlbeRix.Config
{
    /// <summary>
    /// The default configuration of a WinForms program: DefaultConfig, whose platform is PlatformWindows
    /// of this assembly.
    /// </summary>
    public class DefaultConfigWin : DefaultConfig
    {
        public DefaultConfigWin(object[] args) : base(args)
        {
        }
    }
}
