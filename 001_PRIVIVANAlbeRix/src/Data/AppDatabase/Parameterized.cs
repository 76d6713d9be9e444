using PRIVIVAN.AlbeRix.Application;
using System;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
    /// <summary>
    /// Common parameter container
    /// </summary>
    public class Parameterized
    {
        /// <summary>
        /// Optional application defined parameters that are passed to
        /// the discovery router and the router can make use of them.
        /// </summary>
        public int Param1 { get; set; }
        public int Param2 { get; set; }
        public string Param3 { get; set; }

        /// <summary>
        /// A delegate type for the following routines
        /// </summary>
        public delegate object ParamDelegate(Parameterized parameters);

        /// <summary>
        /// Parameter reader delegates
        /// </summary>
        private static ParamDelegate _param1;
        private static ParamDelegate _param2;
        private static ParamDelegate _param3;

        /// <summary>
        /// Static initializer
        /// </summary>
        static Parameterized()
        {
            _param1 = new ParamDelegate(GetParam1);
            _param2 = new ParamDelegate(GetParam2);
            _param3 = new ParamDelegate(GetParam3);
        }

        /// <summary>
        /// Evaluate the value which is either a value of a specified type,
        /// or a reference to something else, such as an external data store.
        /// In the case of an external reference, returns a delegate function
        /// to resolve the reference dynamically.
        /// </summary>
        public static object EvalParamValue(string parameterValue, Type parameterType)
        {
            object parameter = null;

            if (parameterValue.StartsWith("$"))
            {
                string reference = parameterValue.Substring(1).ToLower();

                if (reference == "param1")
                {
                    parameter = _param1;
                }
                else if (reference == "param2")
                {
                    parameter = _param2;
                }
                else if (reference == "param3")
                {
                    parameter = _param3;
                }
                else
                {
                    parameter = App.Instance.Data.GetDataParameter(reference);
                }
            }
            else
            {
                parameter = DBField.ChangeType(parameterValue, parameterType);
            }

            return parameter;
        }

        /// <summary>
        /// Param1 value retriever
        /// </summary>
        private static object GetParam1(Parameterized parameter)
        {
            return parameter.Param1;
        }

        /// <summary>
        /// Param2 value retriever
        /// </summary>
        private static object GetParam2(Parameterized parameter)
        {
            return parameter.Param2;
        }

        /// <summary>
        /// Param3 value retriever
        /// </summary>
        private static object GetParam3(Parameterized parameter)
        {
            return parameter.Param3;
        }
    }
}
