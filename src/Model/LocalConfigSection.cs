/*
 * Describes the localConfig configuration section: a flat list of name/value entries placed
 * directly inside the section and looked up by name.
 */
using System;
using System.Configuration;
using System.Linq;

namespace Cyviria.MostraLog.Model
{
    internal sealed class LocalConfigSection : ConfigurationSection
    {
        public const String SectionName = "localConfig";

        /// <summary>
        /// The empty property name together with IsDefaultCollection puts the entries straight into
        /// the section element, with no nested collection element.
        /// </summary>
        [ConfigurationProperty("", IsRequired = true, IsDefaultCollection = true)]
        public LocalConfigInstanceCollection Instances
        {
            get { return (LocalConfigInstanceCollection)this[String.Empty]; }
            set { this[String.Empty] = value; }
        }

        internal sealed class LocalConfigInstanceCollection : ConfigurationElementCollection
        {
            public LocalConfigInstanceElement this[String elementName]
            {
                // Makes an ordinal, case-sensitive match on Name and returns the first hit, or
                // null when no entry has that name.
                get { return this.OfType<LocalConfigInstanceElement>().FirstOrDefault(item => item.Name == elementName); }
            }

            protected override ConfigurationElement CreateNewElement()
            {
                return new LocalConfigInstanceElement();
            }

            /// <summary>
            /// Name is the key the base collection uses to tell entries apart.
            /// </summary>
            protected override Object GetElementKey(ConfigurationElement element)
            {
                return ((LocalConfigInstanceElement)element).Name;
            }
        }

        internal sealed class LocalConfigInstanceElement : ConfigurationElement
        {
            [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
            public String Name
            {
                get { return (String)this["name"]; }
                set { this["name"] = value; }
            }

            [ConfigurationProperty("value", IsRequired = true)]
            public String Value
            {
                get { return (String)this["value"]; }
                set { this["value"] = value; }
            }
        }
    }
}
