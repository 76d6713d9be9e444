/*
 * Contract for objects that can turn themselves into a ConfigSection.
 */
namespace PRIVIVAN.AlbeRix.Config
{
    public interface IConfigSectionConverter
    {
        ConfigSection ToConfigSection();
    }
}
