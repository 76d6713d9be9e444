using System;
using System.Collections.Generic;
using System.Linq;
using PRIVIVAN.AlbeRix.Config;
using System.IO;
using System.Reflection;
using PRIVIVAN.AlbeRix.Base;
using System.Collections;
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.AlbeRix.Helpers
{
    public static class Reflect
    {
        /// <summary>
        /// Gets a collection of all properties of an object that have the given attribute type.
        /// </summary>
        /// <param name="obj">The object whose properties to check.</param>
        /// <param name="attributeType">The attribute to search for on the properties.</param>
        /// <returns>A collection of properties that have the attribute.</returns>
        public static List<PropertyInfo> GetPropertiesWithAttributeType(object obj, Type attributeType)
        {
            return GetPropertiesWithAttributeType(obj.GetType(), attributeType);
        }

        /// <summary>
        /// Gets a collection of all properties of an object that have the given attribute type.
        /// </summary>
        /// <param name="T">The type of object whose properties to check.</param>
        /// <param name="attributeType">The attribute to search for on the properties.</param>
        /// <returns>A collection of properties that have the attribute.</returns>
        public static List<PropertyInfo> GetPropertiesWithAttributeType(Type T, Type attributeType)
        {
            if (T == null || attributeType == null)
            {
                throw new ArgumentNullException();
            }

            List<PropertyInfo> properties = new List<PropertyInfo>();
            foreach (PropertyInfo propertyInfo in T.GetProperties())
            {
                foreach(Attribute attribute in propertyInfo.GetCustomAttributes(true))
                {
                    if(attribute.GetType() == attributeType)
                    {
                        properties.Add(propertyInfo);
                    }
                }
            }

            return properties;
        }

        /// <summary>
        /// Gets a list of all PropertyInfo objects in the given type that have attributes of type attrType.
        /// </summary>
        /// <typeparam name="attrType">The type of attribute that the PropertyInfo objects' attributes must inherit from. If the attribute is of this type or of a type inherited from attrType, it will be added to the list.</typeparam>
        /// <param name="T">The type whose PropertyInfo objects are to be checked for attrType attributes.</param>
        /// <returns>The list of PropertyInfo objects that have attributes of type attrType.</returns>
        public static List<AttributeProps<attrType>> GetPropertiesWithAttributeType<attrType>(Type T)
        {
            if(T == null)
            {
                throw new ArgumentNullException();
            }

            List<AttributeProps<attrType>> properties = new List<AttributeProps<attrType>>();
            foreach (PropertyInfo propertyInfo in T.GetProperties())
            {
                foreach (Attribute attribute in propertyInfo.GetCustomAttributes(true))
                {
                    if (attribute.GetType() == typeof(attrType))
                    {
                        properties.Add(new AttributeProps<attrType>((attrType)(object)attribute, propertyInfo));
                    }
                }
            }
            return properties;
        }
        /// <summary>
        /// Gets all the custom attributes of the passed in type of the passed in property name. 
        /// If no property name is passed in, gets all the custom attributes of the passed in type.
        /// </summary>
        /// <typeparam name="T">The attribute type.</typeparam>
        /// <param name="Tx">The type of the object to get the attribute from.</param>
        /// <param name="propertyName">The name of the property to get the attribute from.</param>
        /// <returns>A collection of the attributes.</returns>
        public static List<T> GetAttributesFromProp<T>(Type Tx, string propertyName) where T : Attribute
        {
            if (Tx == null)
            {
                throw new ArgumentException();
            }
            List<T> attributes = new List<T>();
            PropertyInfo[] properties;
            if (propertyName == null)
            {
                properties = Tx.GetProperties();
            }
            else
            {
                properties = new PropertyInfo[] { Tx.GetProperty(propertyName) };
            }

            foreach (PropertyInfo prop in properties)
            {
                foreach (Attribute attr in prop.GetCustomAttributes(true))
                {
                    if (attr.GetType() == typeof(T))
                    {
                        attributes.Add(attr as T);
                    }
                }
            }
            return attributes;
        }

        /// <summary>
        /// Gets all the custom attributes of the passed in type of the passed in property name. 
        /// If no property name is passed in, gets all the custom attributes of the passed in type.
        /// </summary>
        /// <typeparam name="T">The attribute type.</typeparam>
        /// <param name="obj">The object whose properties or attributess to check for the passed in attribute type.</param>
        /// <param name="propertyName">The name of the property to get the attribute from.</param>
        /// <returns>A collection of the attributes.</returns>
        public static List<T> GetAttributesFromProp<T>(object obj, string propertyName) where T : Attribute
        {
            return Reflect.GetAttributesFromProp<T>(obj.GetType(), propertyName);
        }

        public static List<T> FindPropertyAttribute<T>(Type type) where T : Attribute
        {
            List<T> attributes = new List<T>();

            foreach (PropertyInfo prop in type.GetProperties())
            {
                foreach (Attribute attr in prop.GetCustomAttributes(true))
                {
                    if (attr.GetType() == typeof(T))
                    {
                        attributes.Add(attr as T);
                    }
                }
            }
            return attributes;
        }
        public static List<T> FindAttribute<T>(Type type) where T : Attribute
        {
            List<T> attributes = new List<T>();

            foreach (Attribute attr in type.GetCustomAttributes(true))
            {
                if (attr.GetType() == typeof(T))
                {
                    attributes.Add(attr as T);
                }
            }

            return attributes;
        }
        /// <summary>
        /// Gets all attributes of type T applied to the given enum value.
        /// </summary>
        /// <typeparam name="T">The type of attribute to search for.</typeparam>
        /// <param name="e">The enum value whose attributes are to be searched.</param>
        /// <returns>A collection of the attributes found on the enum value.</returns>
        public static List<T> FindEnumAttribute<T>(Enum e)
        {
            List<T> attributes = new List<T>();

            foreach (MemberInfo memberInfo in e.GetType().GetMember(e.ToString()))
            {
                foreach (object attr in memberInfo.GetCustomAttributes(typeof(T), false))
                {
                    attributes.Add((T)attr);
                }
            }

            return attributes;
        }
        /// <summary>
        /// Finds the first instance of an attribute on a class. For when you don't need to worry about multiple instances of
        /// the same attribute on a class. I added this since FindAttribute<T> returns a list. I just think having this is a little
        /// cleaner. Could be wrong thought.
        /// </summary>
        /// <typeparam name="T">The type of attribute to get the first instance of.</typeparam>
        /// <param name="type">The type to search for the attribute on.</param>
        /// <returns>The first instance of the attribute found. Null if the class doesn't have the attribute.</returns>
        public static T FindFirstAttribute<T>(Type type) where T: Attribute
        {
            foreach(Attribute attr in type.GetCustomAttributes(true))
            {
                if(attr.GetType() == typeof(T))
                {
                    return (attr as T);
                }
            }

            return default(T);
        }
        /// <summary>
        /// Returns the value of a specified property's instance on an object.
        /// </summary>
        /// <param name="obj">The object the PropertyInfo or FieldInfo is being taken from.</param>
        /// <param name="propertyName">The name of the property to get the value for.</param>
        public static object GetPropertyValue(object obj, string propertyName)
        {
            return GetPropertyValue(obj, propertyName, BindingFlags.Instance | BindingFlags.Public);
        }

        public static object GetPropertyValue(object obj, string propertyName, BindingFlags flags)
        {
            if (obj == null || string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentException();
            }
            try
            {
                PropertyInfo prop = obj.GetType().GetProperty(propertyName, flags);
                if (prop == null)
                {
                    throw new InvalidOperationException();
                }

                return prop.GetValue(obj, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the specified property value on the passed in object.
        /// </summary>
        /// <param name="obj">The object to set the property value on.</param>
        /// <param name="propertyName">The property name to search for.</param>
        /// <param name="propertyValue">The value to set the property to.</param>
        public static void SetPropertyValue(object obj, string propertyName, object propertyValue)
        {
            if(obj == null || string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentException();
            }
            PropertyInfo prop = obj.GetType().GetProperty(propertyName);
            if(prop == null)
            {
                throw new ArgumentException();
            }
            prop.SetValue(obj, propertyValue, null);
        }
        /// <summary>
        /// Gets all types that implement an interface within the collection of assemblies.
        /// </summary>
        /// <param name="interfaceName">The name of the interface to search for. Typeof(...).ToString() name.</param>
        /// <param name="p_assemblies">The list of assemblies to search for interface implements. 
        /// Must member the path to the assembly in each file.</param>
        /// <returns>A collection of Type objects that contains all the types that implement the interface.</returns>
        public static List<Type> EnumTypesThatImplement(string interfaceName, List<string> p_assemblies)
        {
            List<Type> implementingTypes = new List<Type>();
            foreach (string assemblyPath in p_assemblies)
            {
                Assembly assembly = Assembly.ReflectionOnlyLoadFrom(assemblyPath);
                Type[] typesInAssembly = null;
                try
                {
                    typesInAssembly = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    typesInAssembly = ex.Types;
                }

                foreach (Type type in typesInAssembly)
                {
                    if ((type != null) && (type.GetInterface(interfaceName) != null))
                    {
                        Assembly reloadedAssembly = Assembly.Load(type.Assembly.FullName);
                        implementingTypes.Add(reloadedAssembly.GetType(type.UnderlyingSystemType.ToString()));
                    }
                }
            }

            return implementingTypes;
        }
        /// <summary>
        /// Does a recursive depth-search on a specified directory for all files. Query is *.*
        /// </summary>
        /// <param name="directory">The directory to search recursively through.</param>
        /// <returns>A collection of strings representing all the assemblies in the given directory.</returns>
        public static List<string> EnumerateAssemblies(string directory)
        {
            List<string> assemblies = new List<string>();
            foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                try
                {
                    AssemblyName.GetAssemblyName(file);
                    assemblies.Add(file);
                }
                catch(System.Security.SecurityException e)
                {
                    continue;
                }
                catch (Exception e)
                {
                    continue;
                }
            }
            return assemblies;
        }

        /// <summary>
        /// Iterates over the attributes of each value of a given Enum type. 
        /// When an attribute of a given type is found, the AttrType object will be returned via the Action<EnumType, AttrType>.
        /// </summary>
        /// <typeparam name="EnumType">The Enum type to iterate over.</typeparam>
        /// <typeparam name="AttrType">The attribute type to search for.</typeparam>
        /// <param name="onFound">Called for each instance of AttrType attribute found. 
        /// The EnumType will tell you which enum value the attribute was found on.</param>
        public static void EnumerateEnumAttributes<EnumType,AttrType>(Action<EnumType,AttrType> onFound) where AttrType : class where EnumType : struct, IConvertible
        {
            if (!typeof(EnumType).IsEnum)
            {
                throw new Exception(); //must meet constraints, (Point of template). but check again to be sure
            }

            Type type = typeof(EnumType);

            foreach (EnumType value in Enum.GetValues(type))
            {
                foreach (MemberInfo memberInfo in type.GetMember(value.ToString()))
                {
                    foreach (object attr in memberInfo.GetCustomAttributes(typeof(AttrType), false))
                    {
                        onFound(value, attr as AttrType);
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether or not the given type implements the given interface type.
        /// </summary>
        /// <param name="theInterface">The interface to check for.</param>
        /// <param name="theType">The type to check to see if it has theInterface in its interfaces.</param>
        /// <returns>True of theInterface is found on theType. False if otherwise.</returns>
        public static bool DoesImplementInterface(Type theInterface, Type theType)
        {
            if (theType.GetInterfaces().Where(i => i == theInterface).Count() != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes a type and searches for the AlbeRixName attribute on it. If the type has the attribute, the DisplayName
        /// of the attribute is returned.
        /// </summary>
        /// <param name="type">The type whose attributes are to be searched.</param>
        /// <returns>The AlbeRix Name of the type if it has a AlbeRix Name attribute. Null if no attribute or exception is found.</returns>
        public static string GetDisplayName(Type type)
        {
            string displayName = null;
            try
            {
                List<AlbeRixNameAttribute> attributes = Reflect.FindAttribute<AlbeRixNameAttribute>(type);
                if (attributes.Count > 0)
                {
                    if (attributes.Count > 1)
                    {
                        Log.AppLog.Warn("Detected multiple AlbeRixName attributes applied to type: " + type.ToString() + ". Using first found.");
                    }

                    displayName = attributes[0].DisplayName;
                }
            }
            catch (Exception e)
            {
                Log.AppLog.ErrorException("Object type: " + (type == null ? "null" : type.ToString()) + " does not contain a AlbeRixName attribute.", e);
            }
            return displayName;
        }

        /// <summary>
        /// A much easier way of calling GetDisplayNameEnum<T> when you have the enum.
        /// </summary>
        /// <typeparam name="T">The type of Enum to get the enum value from. Required for static member function call.</typeparam>
        /// <param name="value">The instance of the enum. Ex: ConnectionType.Network</param>
        /// <returns>String of the AlbeRixName attribute tag on the enum instance.</returns>
        public static string GetDisplayNameEnum<T>(T value) where T : struct, IConvertible
        {
            return Reflect.GetDisplayNameEnum<T>(value.ToString());
        }

        /// <summary>
        /// Takes an enum instance such as ConnectionType.Network, gets the member info from the enum, and checks the enum
        /// value for a AlbeRixName attribute. The value of the Display name attribute is returned.
        /// </summary>
        /// <typeparam name="T">The type of Enum to get the enum value from. Required for static member function call.
        ///  Must be of type System.Enum in order to use constraints on it.</typeparam>
        /// <param name="value">The instance of the enum. Ex: ConnectionType.Network</param>
        /// <returns>String of the AlbeRixName attribute tag on the enum instance. Null if the value has no AlbeRixName attribute.</returns>
        public static string GetDisplayNameEnum<T>(string value) where T: struct, IConvertible
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an Enum");
            }

            MemberInfo[] memberInfo = typeof(T).GetMember(value.ToString());
            if (memberInfo.Length > 0)
            {
                AlbeRixNameAttribute nameAttr = memberInfo[0].GetCustomAttribute(typeof(AlbeRixNameAttribute), false) as AlbeRixNameAttribute;
                return nameAttr?.DisplayName;
            }
            throw new ArgumentException("Enum Type: " + typeof(T).ToString() + " Does not contain a value named " + value);
        }

        public static IList<T> FindAssemblyAttribute<T>(Assembly assembly) where T : Attribute
        {
            IList<T> attributes = new List<T>();

            foreach (CustomAttributeData attributeData in assembly.CustomAttributes)
            {
                if (attributeData.AttributeType == typeof(T))
                {
                    object[] arguments = attributeData.ConstructorArguments.Select(x => x.Value).ToArray();
                    attributes.Add(Activator.CreateInstance(typeof(T), arguments) as T);
                }
            }

            return attributes;
        }

        public class AttributeProps<T>
        {
            public T Attribute { get; set; }
            public PropertyInfo Property { get; set; }

            public AttributeProps(T attribute, PropertyInfo property)
            {
                this.Attribute = attribute;
                this.Property = property;
            }
        }
    }
}
