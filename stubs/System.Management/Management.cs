// Stand-in for WMI and the laptop BIOS's private WMI interface (class hpqBIntM in root\wmi), which
// exist only on the real laptop under Windows. It holds just the members that the project calls;
// instances and answers come from the device file that BiosDevice reads.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementNamedValueCollection { }

    public class InvokeMethodOptions { }

    public class ObjectGetOptions
    {
        public ObjectGetOptions(ManagementNamedValueCollection context, TimeSpan timeout, bool useAmendedQualifiers) { }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) { }

        /// <summary>
        /// Connect does nothing in this stub. Real WMI connects to the namespace here and throws
        /// when it cannot.
        /// </summary>
        public void Connect() { }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { properties[propertyName] = value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!properties.TryGetValue(propertyName, out value))
                throw new ManagementException("Not found");
            return value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string ClassName;

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return BiosDevice.Invoke(ClassName, methodName, inParameters);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string scope, string path, ObjectGetOptions options)
        {
            ClassName = path;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(BiosDevice.Instances(ClassName));
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Answers "select * from Class" with the instances of that class.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            // This stub takes the query's last word as the class name and ignores the scope. Only
            // a plain "select * from Class" works here, unlike WMI, which evaluates the whole
            // query.
            string[] words = query.QueryString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return new ManagementObjectCollection(BiosDevice.Instances(words[words.Length - 1]));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }
}
