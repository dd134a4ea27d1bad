using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using Retina.Utility;

namespace Retina.Configuration
{
    /// <summary>
    /// This is the main internal API for retrieving config information for the Retina DataStore
    /// api.
    /// </summary>
    internal sealed class RetinaConfiguration
    {
        public const string DefaultConfigFile = "Retina.config";
        public const string WebConfigFile = "Web.config";
        public const string ConfigFileExt = ".config";

        /// <summary>Holds the current settings</summary>
        private static ConfigSettings _settings = null;

        /// <summary>Section Name in the config file that contains
        /// the Retina specific configuration.</summary>
        private static String _sectionName = "RetinaSettings";

        /// <summary>
        /// Private so the class is used only through its static members.
        /// </summary>
        private RetinaConfiguration()
        {
        }

        /// <summary>This method will load new settings from the named configuration file
        /// and return an instance of a {@link ConfigSettings} object containing the 
        /// parsed results</summary>
        /// <param name="configFile">The name of the .NET configuration file.</param>
        /// <returns>A new <see cref="ConfigSettings"/> object.</returns>
        internal static ConfigSettings GetSettings(String configFile)
        {
            // The section is read from the named file itself. Each call replaces the static
            // settings, so the file loaded last wins; a file without the section gives null.
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.Load(configFile);
            System.Xml.XmlNode section = document.SelectSingleNode("configuration/" + _sectionName);
            _settings = section == null ? null : new ConfigSettingsSectionHandler().Create(null, null, section) as ConfigSettings;
            return _settings;
        }
    }

    /// <summary>
    /// Represents an object containing the configuration of a Retina DataStore.
    /// </summary>
    public sealed class ConfigSettings
    {
        // data
        private Hashtable DataStores, DataStoreBrokers, ObjectDataStores, Loggers, Persisters, Bindings;
        /// <summary>
        /// Not set by the constructor; GetLoggerLevel fills it on first use.
        /// </summary>
        private Level RootLevel;
        private EntityCachingConfiguration Caching;

        /// <summary>Constructor</summary>
        /// <param name="datastores">The parsed <i>repositories</i> to use.</param>
        /// <param name="brokers">The parsed <i>brokers</i> to use.</param>
        public ConfigSettings(Hashtable datastores, Hashtable brokers, Hashtable objectstores,
                              Hashtable loggers, Hashtable persisters, Hashtable bindings,
                              EntityCachingConfiguration caching)
        {
            // The tables are kept by reference, not copied; DefinedObjectDataStores hands out the
            // same live table.
            this.DataStores = datastores;
            this.DataStoreBrokers = brokers;
            this.ObjectDataStores = objectstores;
            this.Loggers = loggers;
            this.Persisters = persisters;
            this.Bindings = bindings;
            this.Caching = caching;
        }

        /// <returns>Gets the named {@link ObjectDataStoreConfiguration}, or the default
        /// one when no name is given.</returns>
        public ObjectDataStoreConfiguration GetObjectDataStore(String name)
        {
            // With no name, the first store marked default is returned; if several are marked,
            // Hashtable order decides which one, and with none the result is null.
            if (name == null)
            {
                foreach (ObjectDataStoreConfiguration c in ObjectDataStores.Values)
                {
                    if (c.Default)
                        return c;
                }
                return null;
            }
            else
            {
                // An unknown name gives null rather than throwing.
                return this.ObjectDataStores[name] as ObjectDataStoreConfiguration;
            }
        }

        public EntityPersisterConfiguration GetEntityPersister(String name)
        {
            return Persisters[name] as EntityPersisterConfiguration;
        }

        public CriteriaBindingConfiguration GetCriteriaBinding(String name)
        {
            return Bindings[name] as CriteriaBindingConfiguration;
        }

        public EntityCachingConfiguration GetCachingConfiguration()
        {
            return this.Caching;
        }

        public Hashtable DefinedObjectDataStores
        {
            get
            {
                return this.ObjectDataStores;
            }
        }

        /// <summary>
        /// Lookup order is exact name, then any configured name the logger starts with, then the
        /// root level. Example: with only Retina.Data configured, the logger Retina.Data.Broker
        /// gets that level. When several names match as prefixes, Hashtable order picks one, not
        /// the longest, and a logger name beginning with root matches the root entry here too.
        /// </summary>
        public Level GetLoggerLevel(String logger)
        {
            if (Loggers.Count > 0)
            {
                if (Loggers.ContainsKey(logger))
                {
                    return (Level) Loggers[logger];
                }
                foreach (DictionaryEntry d in Loggers)
                {
                    String name = d.Key.ToString();
                    if (logger.StartsWith(name))
                    {
                        return (Level) d.Value;
                    }
                }
            }

            // The root level is resolved once and cached; with no root entry it is OFF.
            if (RootLevel == null)
            {
                if (Loggers.ContainsKey("root"))
                {
                    RootLevel = (Level) Loggers["root"];
                }
                else
                {
                    RootLevel = Level.OFF;
                }
            }

            return RootLevel;
        }
    }

    /// <summary>
    /// Represents an ObjectDataStore configuration
    /// </summary>
    public sealed class ObjectDataStoreConfiguration
    {
        public String Name;
        public bool Default;
        public DataStoreConfiguration DataStore;
        public DataStoreBrokerConfiguration DataStoreBroker;
        public EntityPersisterConfiguration EntityPersister;
        public NameValueCollection Parameters;

        /// <summary>Constructor</summary>
        internal ObjectDataStoreConfiguration(String name, bool isdefault, DataStoreConfiguration datastore,
                                              DataStoreBrokerConfiguration broker,
                                              EntityPersisterConfiguration persister,
                                              NameValueCollection parameters)
        {
            Name = name;
            Default = isdefault;
            this.DataStore = datastore;
            DataStoreBroker = broker;
            Parameters = parameters;
            EntityPersister = persister;
        }
    }

    /// <summary>
    /// Represents a DataStore configuration
    /// </summary>
    public sealed class DataStoreConfiguration
    {
        public String Name;
        public Type Type;

        internal DataStoreConfiguration(String name, Type type)
        {
            Name = name;
            Type = type;
        }
    }

    /// <summary>
    /// Represents an EntityPersister configuration
    /// </summary>
    public sealed class EntityPersisterConfiguration
    {
        public Type Type;
        public NameValueCollection Parameters;

        internal EntityPersisterConfiguration(Type type, NameValueCollection parameters)
        {
            this.Type = type;
            this.Parameters = parameters;
        }
    }

    /// <summary>
    /// Created disabled with a null provider; the handler sets both only when the Caching section
    /// gives them.
    /// </summary>
    public sealed class EntityCachingConfiguration
    {
        public bool Enabled;
        public CachingProviderConfiguration CachingProvider;

        internal EntityCachingConfiguration(bool enabled)
        {
            this.Enabled = enabled;
        }
    }

    public sealed class CachingProviderConfiguration
    {
        public Type Type;
        public NameValueCollection Parameters;

        internal CachingProviderConfiguration(Type type, NameValueCollection parameters)
        {
            this.Type = type;
            this.Parameters = parameters;
        }
    }

    public sealed class CriteriaBindingConfiguration
    {
        public String CriteriaName;
        public String StoredProcedureName;

        internal CriteriaBindingConfiguration(String name, String sp)
        {
            CriteriaName = name;
            StoredProcedureName = sp;
        }
    }

    /// <summary>
    /// Represents an ObjectDataStoreBroker configuration
    /// </summary>
    public sealed class DataStoreBrokerConfiguration
    {
        public String Name;
        public Type Type;

        internal DataStoreBrokerConfiguration(String name, Type type)
        {
            Name = name;
            Type = type;
        }
    }
}
