/*
 * A serializable snapshot of a generated method body: its code bytes, stack and locals settings,
 * local variables and token tables.
 */
using System;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.DynamicExpressions
{
    [Serializable]
    public class DynamicMethodState
    {
        public byte[] CodeBytes;
        public bool InitLocals;
        public int MaxStackSize;
        public IDictionary<int, LocalVariable> LocalVariables;
        public TokenOffset TokenOffset;
    }
}
