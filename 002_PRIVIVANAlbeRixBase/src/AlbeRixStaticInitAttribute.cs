using System;

namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// Attribute to indicate that a method is to be invoked when a class is statically
    /// initialized.
    /// </summary>
    public class AlbeRixStaticInitAttribute : Attribute
    {

    }
}
