namespace PRIVIVAN.AlbeRix.Base
{
    public class BaseTypes
    {
        /// <summary>
        /// Define a case sensitivity mode.
        /// </summary>
        public enum CaseSensitiviy
        {
            CaseInsensitive,
            CaseSensitive
        }
    }
}
