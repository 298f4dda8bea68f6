/*
 * Defines serializable adapter records (MAC address, IP address, host name and aging stamp, all
 * strings) and two SerializationBinder classes that limit which types a deserializer may create
 * from a settings file. UseAdapterInThisAssembly maps type names recorded under HPLaserJetService
 * onto the Adapters, Adapter and List<Adapter> types of the executing assembly.
 * UseSettingsHashtableOnly accepts only Hashtable. Both throw SerializationException for any other
 * name.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;

namespace Com.HP.EVRARIA.ToolboxProxy
{
    [Serializable()]
    internal class Adapters
    {
        public System.Collections.Generic.List<Adapter> Adapter { get; set; }
        public Adapters()
        {
            // An instance built with new starts with an empty list rather than null.
            Adapter = new System.Collections.Generic.List<Adapter>();
        }
    }

    [Serializable()]
    internal class Adapter
    {
        public string MacAddress { get; set; }
        public string IpAddress { get; set; }
        public string HostName { get; set; }
        public string AgingStamp { get; set; }
    }

    internal sealed class UseAdapterInThisAssembly : SerializationBinder
    {
        public override Type BindToType(String assemblyName, String typeName)
        {
            Type typeToDeserialize = null;

            // The following line fixes the assembly version problem
            // Get the assembly that contains the executing code
            String executingAssemblyFullName = System.Reflection.Assembly.GetExecutingAssembly().FullName;

            // Names are compared exactly, and only these three forms are mapped.
            if (typeName == "HPLaserJetService.Adapters")
            {
                typeToDeserialize = Type.GetType(String.Format("{0}, {1}", "Com.HP.EVRARIA.ToolboxProxy.Adapters", executingAssemblyFullName));
            }
            else if (typeName.StartsWith("System.Collections.Generic.List`1[[HPLaserJetService.Adapter"))
            {
                // The element type is pointed at this assembly while the list type keeps the
                // assembly name from the stream; for example, a List of HPLaserJetService.Adapter
                // becomes a List of Com.HP.EVRARIA.ToolboxProxy.Adapter.
                String typetoDeserialize = "System.Collections.Generic.List`1[[Com.HP.EVRARIA.ToolboxProxy.Adapter, " + executingAssemblyFullName + "]]";
                typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typetoDeserialize, assemblyName));
            }
            else if (typeName == "HPLaserJetService.Adapter")
            {
                typeToDeserialize = Type.GetType(String.Format("{0}, {1}", "Com.HP.EVRARIA.ToolboxProxy.Adapter", executingAssemblyFullName));
            }

            // Any other type name is refused, so a settings file can make no other type.
            if (typeToDeserialize == null)
            {
                throw new SerializationException("Type not allowed in the settings file: " + typeName);
            }
            return typeToDeserialize;
        }
    }

    /// <summary>
    /// Lets a SOAP settings file hold only its Hashtable of strings.
    /// </summary>
    internal sealed class UseSettingsHashtableOnly : SerializationBinder
    {
        public override Type BindToType(String assemblyName, String typeName)
        {
            // Only the exact full name of Hashtable passes; assemblyName is not checked.
            if (typeName != typeof(System.Collections.Hashtable).FullName)
            {
                throw new SerializationException("Type not allowed in the settings file: " + typeName);
            }
            return typeof(System.Collections.Hashtable);
        }
    }
}
