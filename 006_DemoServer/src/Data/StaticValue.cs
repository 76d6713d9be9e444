/*
 * Holds one fixed value of type T behind IValue. ByteSize is set from T when it is built: 1 for
 * byte, the array length for byte[], and 4 for int; any other T throws NotSupportedException.
 * GetBytes gives null unless T is byte[].
 */
using System;

namespace DemoServer.Data
{
    internal class StaticValue<T> : IValue, IVariable
    {
        public string Name { get; private set; }

        public int ByteSize { get; private set; }

        private T Value { get; set; }

        public StaticValue(T value)
        {
            Value = value;

            if (typeof(T) == typeof(byte))
            {
                ByteSize = 1;
            }
            else if (typeof(T) == typeof(byte[]))
            {
                ByteSize = (value as byte[]).Length;
            }
            else if (typeof(T) == typeof(int))
            {
                ByteSize = 4;
            }
            else
                throw new NotSupportedException();
        }

        public object GetValue()
        {
            return Value;
        }
        public byte[] GetBytes()
        {
            return Value as byte[];
        }
        public byte GetByte()
        {
            return Convert.ToByte(Value);
        }
        public int GetInt()
        {
            return Convert.ToInt32(Value);
        }
        public void SetValue(object obj)
        {
            // Unboxing cast, so a value of another type, such as a boxed int when T is byte,
            // throws InvalidCastException.
            Value = (T)obj;
        }
    }
}
