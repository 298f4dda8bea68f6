using System;
using Com.HP.App.HPTools.LogTools;
using Microsoft.Win32;

namespace Com.HP.App.HPTools.Registry
{
    /// <summary>
    /// The registry hives that are read.
    /// </summary>
    public enum RegistryHive
    {
        HKEY_LOCAL_MACHINE
    }

    /// <summary>
    /// Reads values from the registry.
    /// </summary>
    public interface IRegistry
    {
        /// <summary>
        /// Returns the string value, or null when the key or the value is missing.
        /// </summary>
        string ReadStringValue(RegistryHive hive, string key, string name);
    }

    /// <summary>
    /// Thrown when a registry key or value that must be there is missing.
    /// </summary>
    public class RegKeyNotFoundException : Exception
    {
        public RegKeyNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Reads the registry through Microsoft.Win32.Registry.
    /// </summary>
    public class RegistryImpl : IRegistry
    {
        #region Private Fields

        private readonly ILogger m_logger;

        #endregion

        #region Constructors

        public RegistryImpl(ILogger logger)
        {
            m_logger = logger;
        }

        #endregion

        #region Public Methods

        public string ReadStringValue(RegistryHive hive, string key, string name)
        {
            object value = ReadValue(hive, key, name);
            return (value == null) ? null : value.ToString();
        }

        /// <summary>
        /// Returns the DWORD value; throws RegKeyNotFoundException when the key or the value is missing.
        /// </summary>
        public uint ReadDwordValue(RegistryHive hive, string key, string name)
        {
            object value = ReadValue(hive, key, name);
            if (value == null)
            {
                throw new RegKeyNotFoundException(String.Format(@"{0}\{1}\{2} not found", hive, key, name));
            }
            return unchecked((uint)Convert.ToInt32(value));
        }

        #endregion

        #region Private Methods

        private static object ReadValue(RegistryHive hive, string key, string name)
        {
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
            {
                return (regKey == null) ? null : regKey.GetValue(name);
            }
        }

        #endregion
    }
}
