/*
 * Holds a PGN, a priority and a data value. Through the name-based accessors only "Data" is
 * recognised, and GetValue or SetValue with any other name throws a plain Exception. Pgn and
 * Priority are ordinary properties outside that lookup.
 */
using System;

namespace DemoServer.Data.Refs
{
    class PgnRef : IRef
    {
        public string Name
        {
            get;
            private set;
        }

        public int Pgn
        {
            get;
            set;
        }

        public int Priority
        {
            get;
            set;
        }

        public IValue Data
        {
            get;
            private set;
        }
        #region IVariable
        public IValue GetValue(string name)
        {
            if (name == "Data")
            {
                return Data;
            }

            throw new Exception();
        }

        public void SetValue(string name, IValue value)
        {
            if (name == "Data")
            {
                Data = value;
            }
            else
            {
                throw new Exception();
            }
        }
        #endregion
    }
}
