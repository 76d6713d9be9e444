namespace DemoServer.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DemoServer.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string App_Bootloader
        {
            get
            {
                return ResourceManager.GetString("App_Bootloader", resourceCulture);
            }
        }

        internal static string App_BUS_2_Controller
        {
            get
            {
                return ResourceManager.GetString("App_BUS_2_Controller", resourceCulture);
            }
        }

        internal static string App_BUS_3_Controller
        {
            get
            {
                return ResourceManager.GetString("App_BUS_3_Controller", resourceCulture);
            }
        }

        internal static string App_BUS_CTIS
        {
            get
            {
                return ResourceManager.GetString("App_BUS_CTIS", resourceCulture);
            }
        }

        internal static string App_CTIS_4_Channel
        {
            get
            {
                return ResourceManager.GetString("App_CTIS_4_Channel", resourceCulture);
            }
        }

        internal static string App_CTIS_6_Channel
        {
            get
            {
                return ResourceManager.GetString("App_CTIS_6_Channel", resourceCulture);
            }
        }

        internal static string App_CTIS_6_Channel_Bootloader
        {
            get
            {
                return ResourceManager.GetString("App_CTIS_6_Channel_Bootloader", resourceCulture);
            }
        }

        internal static string App_CTIS_6_Channel_Unknown
        {
            get
            {
                return ResourceManager.GetString("App_CTIS_6_Channel_Unknown", resourceCulture);
            }
        }

        internal static string App_CTIS_8_Channel
        {
            get
            {
                return ResourceManager.GetString("App_CTIS_8_Channel", resourceCulture);
            }
        }

        internal static string App_CTIS_AG_4_Channel
        {
            get
            {
                return ResourceManager.GetString("App_CTIS_AG_4_Channel", resourceCulture);
            }
        }
    }
}
