/*
 * Name-keyed store of IVariable entries in which four ${...} placeholder names are reserved as
 * system variables, tied to the SysVar enum through _sysVariableMap. Callers can set and read by
 * raw name or by SysVar; the SysVar overloads resolve the placeholder name and then use the same
 * dictionary. Typed reads use 'as', so a missing name or an entry of another kind returns null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DemoServer.Data
{
    class Variables
    {
        public enum SysVar
        {
            ResponsePgn,
            ResponseData,
            ResponseSourceAddress,
            ControllerSourceAddress,
        }

        public enum VariableType
        {
            Sys,
            User,
        }

        private Dictionary<String, IVariable> _variables = new Dictionary<String, IVariable>();
        /// <summary>
        /// Each of the four SysVar members has exactly one entry here. GetVarName throws for a
        /// member without one, so any new SysVar needs an entry here too.
        /// </summary>
        private Dictionary<String, SysVar> _sysVariableMap = new Dictionary<string, SysVar>() { { "${controller.SourceAddress}", SysVar.ControllerSourceAddress },
                                                                                                { "${response.Data}", SysVar.ResponseData },
                                                                                                { "${response.Pgn}", SysVar.ResponsePgn },
                                                                                                { "${response.SourceAddress}", SysVar.ResponseSourceAddress } };

        public Variables()
        {
            // Only the controller source address is seeded, as byte 0; the response variables stay
            // unset and read as null until set.
            SetVar(GetVarName(SysVar.ControllerSourceAddress), new StaticValue<byte>((byte)0));
        }

        public IRef GetRef(String name)
        {
            return GetVar(name) as IRef;
        }

        public IValue GetValue(String name)
        {
            return GetVar(name) as IValue;
        }

        /// <summary>
        /// Only the four exact placeholder strings count as Sys; any other name, registered or not,
        /// is reported as User.
        /// </summary>
        public VariableType GetVarType(String name)
        {
            if (!_sysVariableMap.ContainsKey(name))
            {
                return VariableType.User;
            }

            return VariableType.Sys;
        }

        /// <summary>
        /// Adds or replaces, so setting an existing name overwrites its entry.
        /// </summary>
        public void SetVar(String name, IVariable var)
        {
            if (!_variables.ContainsKey(name))
            {
                _variables.Add(name, var);
            }

            _variables[name] = var;
        }

        public void SetVar(SysVar sysVar, IVariable var)
        {
            SetVar(GetVarName(sysVar), var);
        }

        public IVariable GetVar(String name)
        {
            if (_variables.ContainsKey(name))
            {
                return _variables[name];
            }

            return null;
        }

        public IVariable GetVar(SysVar variable)
        {
            // Scans the map for the member's placeholder name. Returns null both when the member
            // has no mapping and when its variable was never set.
            IEnumerable<KeyValuePair<string, SysVar>> s = from x in _sysVariableMap
                                                          where x.Value == variable
                                                          select x;

            if (s.Count() != 0)
            {
                return GetVar(s.First().Key);
            }

            return null;
        }

        private String GetVarName(SysVar variable)
        {
            IEnumerable<KeyValuePair<string, SysVar>> s = from x in _sysVariableMap
                                                          where x.Value == variable
                                                          select x;

            if (s.Count() != 0)
            {
                return s.First().Key;
            }

            throw new Exception();
        }
    }
}
