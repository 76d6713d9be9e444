/*
 * Keeps the chosen unit system, Metric by default, and a cache that holds one UnitPrefix object
 * per Prefix value. GetUnitPrefix hands these out under a lock, so repeated calls return the same
 * instance. The nested Unit classes describe a value: its name, the prefix it is received in, and,
 * for each unit system, a list of prefixes to show it with. That list is created on first request
 * and can be changed by callers. Subclasses add a pressure, velocity or length kind. No conversion
 * arithmetic is done here.
 */
using System.Collections.Generic;

namespace PRIVIVAN.SeldeNo.Unit
{
    /// <summary>
    /// The unit system the values are shown in, and the units of the controllers' values with the
    /// prefixes they are received in and shown in per unit system.
    /// </summary>
    public class UnitSystem
    {
        public enum UnitSystemType { Metric, Imperial }

        public enum Prefix { Kilo, Kph, Milli, Seconds }

        /// <summary>
        /// Only wraps a Prefix value; GetUnitPrefix makes sure there is one shared instance per
        /// value.
        /// </summary>
        public class UnitPrefix
        {
            public Prefix Prefix { get; }

            public UnitPrefix(Prefix prefix)
            {
                Prefix = prefix;
            }
        }

        public abstract class Unit
        {
            /// <summary>
            /// One list per unit system, created lazily by GetPrefixOut. Unlike _prefixes in the
            /// outer class, access to it is not locked.
            /// </summary>
            private readonly Dictionary<UnitSystemType, List<UnitPrefix>> _prefixOut = new Dictionary<UnitSystemType, List<UnitPrefix>>();

            public string Name { get; }

            /// <summary>
            /// The prefix of the value as it is received.
            /// </summary>
            public UnitPrefix UnitPrefixIn { get; set; }

            protected Unit(string name)
            {
                Name = name;
            }

            /// <summary>
            /// The prefixes the value is shown with in the given unit system.
            /// </summary>
            public List<UnitPrefix> GetPrefixOut(UnitSystemType unitSystem)
            {
                // An unknown system gets an empty list that is stored and then returned. Callers
                // receive the stored list itself, so prefixes they add to it stay in this unit.
                if (!_prefixOut.ContainsKey(unitSystem))
                    _prefixOut.Add(unitSystem, new List<UnitPrefix>());
                return _prefixOut[unitSystem];
            }
        }

        public class PressureUnit : Unit
        {
            public enum PressureUnitType { Psi, Pascal }

            public PressureUnitType Type { get; }

            public PressureUnit(string name, PressureUnitType type) : base(name)
            {
                Type = type;
            }
        }

        public class VelocityUnit : Unit
        {
            public enum VelocityUnitType { MilePerHour, MeterPerHour, InchPerSecond }

            public VelocityUnitType Type { get; }
            /// <summary>
            /// Starts equal to Type in the constructor; a caller can set it to a different velocity
            /// unit afterwards.
            /// </summary>
            public VelocityUnitType ToUnit { get; set; }

            public VelocityUnit(string name, VelocityUnitType type) : base(name)
            {
                Type = type;
                ToUnit = type;
            }
        }

        public class LengthUnit : Unit
        {
            public enum LengthUnitType { Meter }

            public LengthUnitType Type { get; }

            public LengthUnit(string name, LengthUnitType type) : base(name)
            {
                Type = type;
            }
        }

        /// <summary>
        /// The cache behind GetUnitPrefix: Prefix value to its single UnitPrefix.
        /// </summary>
        private readonly Dictionary<Prefix, UnitPrefix> _prefixes = new Dictionary<Prefix, UnitPrefix>();

        public UnitSystemType UnitType { get; private set; }

        public UnitSystem()
        {
            UnitType = UnitSystemType.Metric;
        }

        /// <summary>
        /// Only changes UnitType; stored units and prefixes are left as they are.
        /// </summary>
        public void SetUnitType(UnitSystemType unitType)
        {
            UnitType = unitType;
        }

        public UnitPrefix GetUnitPrefix(Prefix prefix)
        {
            // The lock keeps two threads from both missing the key: a second Add of the same key
            // would throw, and both callers would not get the same instance.
            lock (_prefixes)
            {
                if (!_prefixes.ContainsKey(prefix))
                    _prefixes.Add(prefix, new UnitPrefix(prefix));
                return _prefixes[prefix];
            }
        }
    }
}
