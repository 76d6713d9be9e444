/*
 * File open and save dialog service in which each call returns Ok or Cancel and hands its result
 * back through an out parameter.
 */
namespace PRIVIVAN.AlbeRix.Service
{
    public enum  IOServiceResult
    {
        Ok,
        Cancel
    }

    public interface IIOService : IService
    {
        IOServiceResult OpenFileDialog(IOServiceOpenFileArg arg, out IOServiceOpenFileResult result);

        IOServiceResult SaveFileDialog(IOServiceSaveFileArg arg, out IOServiceSaveFileResult result);
    }
}
