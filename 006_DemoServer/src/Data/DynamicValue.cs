using System;

namespace DemoServer.Data
{
    /// <summary>
    /// This works like the value expression object, where the expression is a single variable without any math
    /// It Will evaluate the variable using the vars object provided to do any needed conversions
    /// if the variable is an expression, it will use the value created by the expression
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class DynamicValue<T> : IValue, IVariable
    {
        private object _syncLock = new object();
        private readonly Variables _vars;
        private string _varName;
        private object _cachedVarValue;
        private T _cachedExpressionValue;
        private string _expression;
        private object _staticValue;

        public string Name { get; private set; }

        public int ByteSize
        {
            get
            {
                return _vars.GetValue(_varName).ByteSize;
            }
        }

        private Func<string, IValue, T> ConvertExpression { get; set; }

        public DynamicValue(string expression, Variables vars, Func<string, IValue, T> convertExpression)
        {
            _vars = vars;
            _varName = DataParser.ExtractVarName(expression, true);
            _expression = expression;
            ConvertExpression = convertExpression;
        }

        public object GetValue()
        {
            if (_staticValue != null)
                return _staticValue;
            return GetValueInternal();
        }
        public byte[] GetBytes()
        {
            return GetValue() as byte[];
        }
        public int GetInt()
        {
            return Convert.ToInt32(GetValue());
        }
        public byte GetByte()
        {
            return Convert.ToByte(GetValue());
        }
        public void SetValue(object obj)
        {
            _staticValue = obj;
        }

        private T GetValueInternal()
        {
            lock (_syncLock)
            {
                var v = _vars.GetValue(_varName);

                if (_cachedVarValue == v.GetValue())
                    return _cachedExpressionValue;
                _cachedVarValue = v.GetValue();
                _cachedExpressionValue = ConvertExpression(_expression, v);
                return _cachedExpressionValue;
            }
        }
    }
}
