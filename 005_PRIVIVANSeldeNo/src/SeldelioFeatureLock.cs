/*
 * Keeps persisted feature-lock state for a seed and key exchange and for an engineering mode with
 * expiry times. The state is held as named fields in the FeatureLock base. Each property reads and
 * writes its field by the same nameof string that the constructor registers, so those names must
 * stay in step. ConvertFieldFromString turns stored text back into typed values.
 */
using System;
using PRIVIVAN.AlbeRix.Security;

namespace PRIVIVAN.SeldeNo
{
    public class SeldelioFeatureLock : FeatureLock
    {

        #region FeatureLock field accessors
        public int LastSeed
        {
            get { return GetField<int>(nameof(LastSeed)); }
            set { SetField<int>(nameof(LastSeed), value); }
        }

        public int LastKey
        {
            get { return GetField<int>(nameof(LastKey)); }
            set { SetField<int>(nameof(LastKey), value); }
        }

        public DateTime SeedExpiration
        {
            get { return GetField<DateTime>(nameof(SeedExpiration)); }
            set { SetField<DateTime>(nameof(SeedExpiration), value); }
        }

        public bool EngModeUnlocked
        {
            get { return GetField<bool>(nameof(EngModeUnlocked)); }
            set { SetField<bool>(nameof(EngModeUnlocked), value); }
        }

        public DateTime EngModeExpiration
        {
            get { return GetField<DateTime>(nameof(EngModeExpiration)); }
            set { SetField<DateTime>(nameof(EngModeExpiration), value); }
        }

        #endregion

        public SeldelioFeatureLock() : base()
        {
            // Defaults are a zero seed and key, engineering mode locked, and both expirations at
            // the current time.
            AddField(nameof(LastSeed), 0);
            AddField(nameof(SeedExpiration), DateTime.Now);
            AddField(nameof(EngModeUnlocked), false);
            AddField(nameof(EngModeExpiration), DateTime.Now);
            AddField(nameof(LastKey), 0);
        }

        protected override object ConvertFieldFromString(string name, string value)
        {
            switch (name)
            {
                case nameof(LastSeed): return Convert.ToInt32(value);
                case nameof(LastKey): return Convert.ToInt32(value);
                // An unparsable date falls back to the current time instead of failing, while the
                // Convert calls for the ints and the bool throw on bad text.
                case nameof(SeedExpiration): if (DateTime.TryParse(value, out var tmp)) return tmp; else return DateTime.Now;
                case nameof(EngModeUnlocked): return Convert.ToBoolean(value);
                case nameof(EngModeExpiration): if (DateTime.TryParse(value, out var tmp2)) return tmp2; else return DateTime.Now;
            }
            // Names not handled here are left to the base conversion.
            return base.ConvertFieldFromString(name, value);
        }
    }
}
