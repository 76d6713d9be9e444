/*
 * Base contract for services, each identified by a Name.
 */
namespace PRIVIVAN.AlbeRix.Service
{
    public interface IService
    {
        string Name { get; }
    }
}
