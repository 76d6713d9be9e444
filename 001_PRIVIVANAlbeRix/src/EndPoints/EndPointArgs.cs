namespace PRIVIVAN.AlbeRix.EndPoints
{
    /// <summary>
    /// Base of the extra arguments an endpoint's Send can take; each endpoint type reads its own kind.
    /// </summary>
    public class EndPointArgs
    {
    }
}
