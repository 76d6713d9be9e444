namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// A named value that a binding must match to be chosen (see NinjectBinder).
    /// </summary>
    public class BindingParam
    {
        public string Name { get; private set; }

        public object Value { get; private set; }

        public BindingParam(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
