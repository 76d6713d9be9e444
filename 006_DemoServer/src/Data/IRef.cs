/*
 * Variable kind that resolves a named IValue through GetValue.
 */
namespace DemoServer.Data
{
    interface IRef : IVariable
    {
        IValue GetValue(string name);
    }   
}
