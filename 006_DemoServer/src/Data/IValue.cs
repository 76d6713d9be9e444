/*
 * Variable with a byte size whose value can be read as an object, bytes, int or byte, and
 * replaced.
 */
namespace DemoServer.Data
{
    interface IValue : IVariable
    {
        #region Properties
        int ByteSize { get; }
        #endregion

        #region Methods
        object GetValue();
        byte[] GetBytes();
        int GetInt();
        byte GetByte();
        void SetValue(object obj);
        #endregion
    }
}
