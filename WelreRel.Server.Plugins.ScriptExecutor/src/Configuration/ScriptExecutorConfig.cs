/*
 * Describes the XML configuration read by the script executor: a root section with a validated
 * name, one standalone device element and a collection of device entries holding on, off and dim
 * script paths, argument strings and two flag strings. The collection keys entries by deviceName,
 * and ScriptEngine opens this section from the plugin's own .config file to find a device's entry.
 */
using System;
using System.Configuration;
using System.Xml;

namespace WelreRel.Server.Plugins.ScriptExecutor.Configuration
{
    /// <summary>
    /// One device entry. Every attribute is a string, including intercept and waitForExit;
    /// ScriptEngine turns those two into booleans with Convert.ToBoolean and treats null or empty
    /// as false.
    /// </summary>
    public class DeviceConfigurationElement : ConfigurationElement
    {
        public DeviceConfigurationElement(String newName, String newStateOnScript, String newStateOnScriptArgs, String newStateOffScript, String newStateOffScriptArgs, String newStateDimScript, String newStateDimScriptArgs, String newIntercept, String newWaitForExit)
        {
            this.DeviceName = newName;
            this.StateOnScript = newStateOnScript;
            this.StateOnScriptArgs = newStateOnScriptArgs;
            this.StateOffScript = newStateOffScript;
            this.StateOffScriptArgs = newStateOffScriptArgs;
            this.StateDimScript = newStateDimScript;
            this.StateDimScriptArgs = newStateDimScriptArgs;
            this.Intercept = newIntercept;
            this.WaitForExit = newWaitForExit;
        }

        public DeviceConfigurationElement(String newName)
        {
            this.DeviceName = newName;
        }

        public DeviceConfigurationElement()
        {
        }

        /// <summary>
        /// Required key of the collection (see GetElementKey). ScriptEngine compares it to the
        /// commanded device name with String.Equals, so matching is exact and case-sensitive:
        /// "Lamp" does not match "lamp".
        /// </summary>
        [ConfigurationProperty("deviceName", IsRequired = true)]
        public String DeviceName
        {
            get { return (String)this["deviceName"]; }
            set { this["deviceName"] = value; }
        }
        
        /// <summary>
        /// Script for "Turn On" with no dim level or level 100; empty means nothing runs.
        /// </summary>
        [ConfigurationProperty("onScript", DefaultValue=null, IsRequired = false)]
        public String StateOnScript
        {
            get { return (String)this["onScript"]; }
            set { this["onScript"] = value; }
        }

        [ConfigurationProperty("onScriptArgs", DefaultValue = null, IsRequired = false)]
        public String StateOnScriptArgs
        {
            get { return (String)this["onScriptArgs"]; }
            set { this["onScriptArgs"] = value; }
        }

        /// <summary>
        /// Script for "Turn Off" commands; the dim level is ignored for these.
        /// </summary>
        [ConfigurationProperty("offScript", DefaultValue = null, IsRequired = false)]
        public String StateOffScript
        {
            get { return (String)this["offScript"]; }
            set { this["offScript"] = value; }
        }

        [ConfigurationProperty("offScriptArgs", DefaultValue = null, IsRequired = false)]
        public String StateOffScriptArgs
        {
            get { return (String)this["offScriptArgs"]; }
            set { this["offScriptArgs"] = value; }
        }

        /// <summary>
        /// Script for "Turn On" at any level other than 100, including 0; [level] and [dimlevel] in
        /// the path are replaced by that level.
        /// </summary>
        [ConfigurationProperty("dimScript", DefaultValue = null, IsRequired = false)]
        public String StateDimScript
        {
            get { return (String)this["dimScript"]; }
            set { this["dimScript"] = value; }
        }

        /// <summary>
        /// Same token replacement as dimScript: "/b [level]" at level 40 becomes "/b 40".
        /// </summary>
        [ConfigurationProperty("dimScriptArgs", DefaultValue = null, IsRequired = false)]
        public String StateDimScriptArgs
        {
            get { return (String)this["dimScriptArgs"]; }
            set { this["dimScriptArgs"] = value; }
        }

        /// <summary>
        /// Shared by all three states. "true" or "false" in any letter case parse; other text makes
        /// Convert.ToBoolean throw, so the engine logs an error and runs no script for that
        /// command.
        /// </summary>
        [ConfigurationProperty("intercept", DefaultValue = null, IsRequired = false)]
        public String Intercept
        {
            get { return (String)this["intercept"]; }
            set { this["intercept"] = value; }
        }

        /// <summary>
        /// When true, the script is started without the shell and the engine blocks until it exits;
        /// parsed the same way as intercept.
        /// </summary>
        [ConfigurationProperty("waitForExit", DefaultValue = null, IsRequired = false)]
        public String WaitForExit
        {
            get { return (String)this["waitForExit"]; }
            set { this["waitForExit"] = value; }
        }
        
        protected override Boolean SerializeElement(XmlWriter writer, Boolean serializeCollectionKey)
        {
            return base.SerializeElement(writer, serializeCollectionKey);
        }

        protected override Boolean IsModified()
        {
            return base.IsModified();
        }
    }

    /// <summary>
    /// Keyed list of device elements read from the devices node; the key is DeviceName, so two
    /// entries with the same deviceName share one key.
    /// </summary>
    public class DeviceConfigurationsCollection : ConfigurationElementCollection
    {
        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                // An add/remove/clear map: the XML may use add, remove and clear child elements,
                // whose tag names the base class exposes through AddElementName, RemoveElementName
                // and ClearElementName.
                return ConfigurationElementCollectionType.AddRemoveClearMapAlternate;
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new DeviceConfigurationElement();
        }

        protected override ConfigurationElement CreateNewElement(String elementName)
        {
            return new DeviceConfigurationElement(elementName);
        }

        protected override Object GetElementKey(ConfigurationElement element)
        {
            return ((DeviceConfigurationElement)element).DeviceName;
        }

        public new string AddElementName
        {
            get
            { 
                return base.AddElementName; 
            }
            set
            { 
                base.AddElementName = value; 
            }
        }

        public new string ClearElementName
        {
            get
            { 
                return base.ClearElementName; 
            }
            set
            { 
                base.ClearElementName = value; 
            }
        }

        public new string RemoveElementName
        {
            get { return base.RemoveElementName; }
        }

        public new int Count
        {
            get { return base.Count; }
        }

        /// <summary>
        /// Setting an index first removes any element already there, then inserts the new one at
        /// that same position, so replacing leaves the count unchanged.
        /// </summary>
        public DeviceConfigurationElement this[int index]
        {
            get
            {
                return (DeviceConfigurationElement)BaseGet(index);
            }
            set
            {
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }

        public new DeviceConfigurationElement this[String name]
        {
            get
            {
                return (DeviceConfigurationElement)BaseGet(name);
            }
        }

        public Int32 IndexOf(DeviceConfigurationElement device)
        {
            return BaseIndexOf(device);
        }

        public void Add(DeviceConfigurationElement device)
        {
            BaseAdd(device);
        }
        /// <summary>
        /// Additions through Add go here with throwIfExists false, so adding an element whose
        /// deviceName is already present does not throw.
        /// </summary>
        protected override void BaseAdd(ConfigurationElement element)
        {
            BaseAdd(element, false);
        }

        /// <summary>
        /// Removes only when this element is found in the collection, and then removes it by its
        /// deviceName key.
        /// </summary>
        public void Remove(DeviceConfigurationElement device)
        {
            if (BaseIndexOf(device) >= 0)
                this.BaseRemove(device.DeviceName);
        }

        public void RemoveAt(Int32 index)
        {
            BaseRemoveAt(index);
        }

        public void Remove(String name)
        {
            BaseRemove(name);
        }

        public void Clear()
        {
            BaseClear();
        }
    }
    
    /// <summary>
    /// Root section, read from the section named welreRel.scriptExecutorPlugin.
    /// </summary>
    public class ListenerSection : ConfigurationSection
    {
        /// <summary>
        /// Must be 1 to 60 characters and contain none of the listed characters, space included;
        /// "Scripts" applies when the attribute is absent.
        /// </summary>
        [ConfigurationProperty("name", DefaultValue = "Scripts", IsRequired = true, IsKey = false)]
        [StringValidator(InvalidCharacters = " ~!@#$%^&*()[]{}/;'\"|\\", MinLength = 1, MaxLength = 60)]
        public String Name
        {
            get { return (String)this["name"]; }
            set { this["name"] = value; }
        }

        [ConfigurationProperty("device")]
        public DeviceConfigurationElement Device
        {
            get
            {
                return (DeviceConfigurationElement)this["device"];
            }
        }

        /// <summary>
        /// Collection of devices to run scripts for.
        /// </summary>
        [ConfigurationProperty("devices", IsDefaultCollection = false)]
        public DeviceConfigurationsCollection Devices
        {
            get
            {
                return (DeviceConfigurationsCollection)this["devices"];
            }
        }
        
        protected override String SerializeSection(ConfigurationElement parentElement, String name, ConfigurationSaveMode saveMode)
        {
            return base.SerializeSection(parentElement, name, saveMode);
        }
    }
}
