using System;
using System.Collections.Generic;
using System.Linq;
using PRIVIVAN.AlbeRix.Controllers;

namespace PRIVIVAN.SeldeNo
{
    /// <summary>
    /// A vehicle system the application can select: known by the controller types that make it up.
    /// </summary>
    public class SystemType
    {
        private readonly List<Type> _systemControllerTypes;
        private readonly List<Type> _memberControllerTypes;

        public int Id { get; }
        public string Name { get; }

        /// <summary>
        /// The key that screens and logic of this system are bound with.
        /// </summary>
        public object BindingKey { get { return Name; } }

        public SystemType(int id, string name, List<Type> systemControllerTypes, List<Type> memberControllerTypes)
        {
            Id = id;
            Name = name;
            _systemControllerTypes = systemControllerTypes;
            _memberControllerTypes = memberControllerTypes;
        }

        public bool SystemContains(IController controller)
        {
            return controller != null && _systemControllerTypes.Contains(controller.GetType());
        }

        public IList<IController> GetSystemControllers()
        {
            return SeldelioApp.Instance.AvailableControllers.Where(SystemContains).ToList();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
