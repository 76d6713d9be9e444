/*
 * Backs settings with System.Configuration by building, at runtime, a subclass of
 * ApplicationSettingsBase that mirrors the template's properties. Init generates that type in a
 * new dynamic assembly and copies each property. It maps the scope and default-value attributes to
 * their System.Configuration counterparts, creates an instance and keeps its synchronized form.
 * The indexer and the persistence calls then forward to that instance.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Configuration;
using System.Reflection.Emit;
using System.Threading;


namespace PRIVIVAN.AlbeRix.Config
{
    /// <summary>
    /// Summary description for AlbeRixSettingsBaseWindows
    /// </summary>
    public class AlbeRixSettingsBaseWindows : AlbeRixSettingsBase
    {

        /// <summary>
        /// This is null until Init runs, and every other member dereferences it.
        /// </summary>
        private ApplicationSettingsBase _appSettings;
        
        public override void Save()
        {
            _appSettings.Save();
        }

        public override void Reset()
        {
            _appSettings.Reset();
        }

        public override void Reload()
        {
            _appSettings.Reload();
        }

        public override void Upgrade()
        {
            _appSettings.Upgrade();
        }

        internal override void Init(object template)
        {          
            ApplicationSettingsBase appSettingsTmp = CreateNewAppSettingsObj(template);
            // Stored values are grouped under the template's full name.
            appSettingsTmp.Context["GroupName"] = template.GetType().FullName;
            // Synchronized returns SettingsBase, so the result is cast back to
            // ApplicationSettingsBase for the forwarding calls.
            this._appSettings = ApplicationSettingsBase.Synchronized(appSettingsTmp) as ApplicationSettingsBase;
        }

        protected override object GetValue(string prop)
        {
            // Lookup is by property name. The generated properties keep the template's names, so
            // callers use the template property names.
            return this._appSettings[prop];
        }

        protected override void SetValue(string prop, object value)
        {
            this._appSettings[prop] = value;
        }

        private ApplicationSettingsBase CreateNewAppSettingsObj(object template)
        {
            // Named after the template so that settings saved in one run are found in the next.
            string assemblyName = "AlbeRixDyn-" + template.GetType().FullName;
            string typeName = template.GetType().FullName;
            TypeBuilder typeBuilder = CreateTypeBuilder(assemblyName, typeName);
            Type templateType= template.GetType();
            CopyPropertiesFromTemplate(typeBuilder, templateType);
            // No constructor is defined on the builder, so CreateType supplies a parameterless one
            // for CreateInstance to call.
            return (System.Activator.CreateInstance(typeBuilder.CreateType()) as ApplicationSettingsBase);
        }

        private TypeBuilder CreateTypeBuilder(string assemblyName, string typeName)
        {
            // Each call defines a new assembly that can only run, in the current domain. Each Init
            // therefore produces a separate type held only in memory.
            AssemblyBuilder assembly = Thread.GetDomain().DefineDynamicAssembly(new AssemblyName(assemblyName), AssemblyBuilderAccess.Run);
            ModuleBuilder module = assembly.DefineDynamicModule(assemblyName);
            // The generated type is non-public, derives from ApplicationSettingsBase and takes the
            // template's full name.
            TypeBuilder typeBuilder = module.DefineType(typeName, TypeAttributes.NotPublic, typeof(System.Configuration.ApplicationSettingsBase));
            return typeBuilder;
        }

        private void CopyPropertiesFromTemplate(TypeBuilder typeBuilder , Type templateType)
        {           

            // NonPublic is included, so non-public template properties are copied as well, and
            // their generated accessors are public.
            var props = templateType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);           

            foreach (PropertyInfo prop in props)
            {
                // Indexed properties are skipped, such as the wrapper's own this[string].
                if (prop.GetIndexParameters().Length == 0)
                {
                    

                    // The backing field takes an underscore prefix; for example, Theme becomes
                    // _Theme.
                    var field = typeBuilder.DefineField("_" + prop.Name,  prop.PropertyType, FieldAttributes.Private);                    

                    var newProp = typeBuilder.DefineProperty(prop.Name, prop.Attributes, prop.PropertyType, null);


                    foreach (CustomAttributeData attr in prop.CustomAttributes)
                    {
                        
                        ConstructorInfo ctr=attr.Constructor;
                        // Only positional constructor arguments are carried over; named arguments
                        // on the source attribute are lost.
                        object[] args = attr.ConstructorArguments.Select(u => u.Value).ToArray();
                        if (attr.AttributeType == typeof(AlbeRixSettingAttribute))
                        {

                            // Only the single-argument scope constructor is handled here.
                            if (ctr.GetParameters().Length > 1)
                            {
                                throw new Base.AlbeRixException("Instance creation for AlbeRixSettingAttribute must be modified to add more constructor parameters.");
                            }
                            
                            var propAtt= System.Activator.CreateInstance(typeof(AlbeRixSettingAttribute), new object[] { (AlbeRixSettingAttribute.SettingType)args[0] }) as AlbeRixSettingAttribute;
                            
                            // Each known scope is replaced by the parameterless
                            // System.Configuration scope attribute. Any other value leaves the
                            // original attribute to be copied.
                            if (propAtt.Type == AlbeRixSettingAttribute.SettingType.Application)
                            {
                                ctr = typeof(ApplicationScopedSettingAttribute).GetConstructor(Type.EmptyTypes);
                                args = new object[] { };
                            }
                            else if (propAtt.Type == AlbeRixSettingAttribute.SettingType.User)
                            {
                                ctr = typeof(UserScopedSettingAttribute).GetConstructor(Type.EmptyTypes);
                                args = new object[] { };
                            }

                        }
                        else if (attr.AttributeType == typeof(AlbeRixDefaultSettingValueAttribute))
                        {
                            // The first argument goes to the string constructor unchanged, so it
                            // has to be a string for the builder to accept it.
                            ctr = typeof(DefaultSettingValueAttribute).GetConstructor(new Type[] { typeof(string) });
                            args= new object[] {args[0]};
                        }

                        // Attributes not matched above are copied with their original constructor
                        // and arguments.
                        CustomAttributeBuilder builder = new CustomAttributeBuilder(ctr, args);
                        newProp.SetCustomAttribute(builder);
                    }

                    // SpecialName marks these methods as property accessors.
                    var getSetAttrs = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig;

                    if (prop.CanRead)
                    {
                        // The getter returns the backing field directly.
                        var getter = typeBuilder.DefineMethod("get_" + prop.Name, getSetAttrs, prop.PropertyType, Type.EmptyTypes);
                        ILGenerator il = getter.GetILGenerator();
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Ldfld, field);
                        il.Emit(OpCodes.Ret);
                        newProp.SetGetMethod(getter);
                    }

                    if (prop.CanWrite)
                    {
                        // The setter stores its argument in the backing field.
                        var setter = typeBuilder.DefineMethod("set_" + prop.Name, getSetAttrs, null, new Type[] { prop.PropertyType });
                        ILGenerator il = setter.GetILGenerator();
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Ldarg_1);
                        il.Emit(OpCodes.Stfld, field);
                        il.Emit(OpCodes.Ret);
                        newProp.SetSetMethod(setter);
                    }
                }
            }
        }
    }
}
