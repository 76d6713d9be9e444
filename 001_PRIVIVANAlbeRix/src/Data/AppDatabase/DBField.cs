/*
 * Reads typed values out of row dictionaries and converts loose values to a target type. When
 * Convert.ChangeType fails, it falls back to string parsers registered per type, and byte arrays
 * are the only one registered.
 */
using System;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
    public static class DBField
    {
        static Dictionary<Type, Func<string, Type, object>> _stringTypeConverters;
        static DBField()
        {
            _stringTypeConverters = new Dictionary<Type, Func<string,Type,object>>{
                { typeof(byte[]), ChangeType_ByteArray }
            };
        }

        public static T Get<T>(IDictionary<string, object> fields, string fieldName)
        {
            if (fields.ContainsKey(fieldName))
            {
                object obj = fields[fieldName];
                if (!DBNull.Value.Equals(obj))
                {
                    // This is an unboxing cast, so the stored type must match T exactly: a boxed
                    // Int32 read as long throws InvalidCastException.
                    return (T)obj;
                }
                return default(T);
            }
            return default(T);
        }

        public static object ChangeType(object value, Type type)
        {
            object retVal = null;

            try
            {
                // Conversion failures are swallowed and leave retVal null; value itself must be
                // non-null, because the string check below calls GetType on it.
                retVal = Convert.ChangeType(value, type);
            }
            catch(Exception)
            {
            }

            if(retVal == null && value.GetType() == typeof(string))
            {
                string str = value as string;
                if (_stringTypeConverters.ContainsKey(type))
                {
                    retVal = _stringTypeConverters[type](str, type);
                }
            }

            return retVal;
        }

        static object ChangeType_ByteArray(string value, Type type)
        {
            string[] values = value.Split(new char[]{ ',' }, StringSplitOptions.RemoveEmptyEntries );
            var list = new List<Byte>();
            foreach (var v in values)
            {
                byte b = 0;
                string temp = v.Trim();
                if(temp.StartsWith("0x"))
                {
                    // Only a lowercase "0x" prefix selects hex, so "0x1F, 7,,255" gives {31, 7,
                    // 255} while "0X1F" fails as decimal; out-of-range or malformed parts throw
                    // out of ChangeType.
                    b = Convert.ToByte(temp, 16);
                }
                else
                {
                    b = Convert.ToByte(temp);
                }

                list.Add(b);
            }
            return list.ToArray();
        }
    }
}
