/*
 * Parses the Retina configuration section XML into a ConfigSettings object. Create reads data
 * stores and brokers first, then the optional entity persisters, criteria bindings and caching
 * settings. Next it reads the object data stores, which find their broker, data store and
 * persister by name in the tables built earlier, and finally the logger levels. Each table is a
 * Hashtable keyed by a name attribute, so a repeated name makes Hashtable.Add throw
 * ArgumentException. If the DataStores, Brokers or ObjectDataStores node is missing, no settings
 * are built and a ConfigurationErrorsException is thrown.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using Retina.Utility;

namespace Retina.Configuration
{
    /// <summary>
    /// This is the main handler for parsing the Retina configuration directives.
    /// </summary>
    public sealed class ConfigSettingsSectionHandler : IConfigurationSectionHandler
    {
        /// <summary>Constructor</summary>
        public ConfigSettingsSectionHandler()
        {
        }

        /// <summary>Called by <see cref="ConfigurationSettings"/> to create the configuration
        /// settings object.</summary>
        /// <param name="parent">The parent configuration.</param>
        /// <param name="configContext">Never instantiated.</param>
        /// <param name="section">The configuration xml object node.</param>
        public object Create(object parent, object configContext, XmlNode section)
        {
            // These tables are filled by the steps below and handed as they are to the
            // ConfigSettings constructor.
            Hashtable datastores = new Hashtable();
            Hashtable brokers = new Hashtable();
            Hashtable objectstores = new Hashtable();
            Hashtable loggers = new Hashtable();
            Hashtable epers = new Hashtable();
            Hashtable bindings = new Hashtable();
            // Caching starts disabled with no provider, so a section without a Caching node still
            // yields a non-null caching object whose Enabled is false.
            EntityCachingConfiguration caching = new EntityCachingConfiguration(false);
            XmlNode datastorenode = section.SelectSingleNode("DataStores");
            XmlNode brokersnode = section.SelectSingleNode("Brokers");
            XmlNode objectdatastorenode = section.SelectSingleNode("ObjectDataStores");
            // The root level is kept apart from the named loggers and is later stored in the
            // loggers table under the key "root".
            XmlNode rootdiagnosticsnode = section.SelectSingleNode("Diagnostics/root");
            XmlNode subdiagnosticsnode = section.SelectSingleNode("Diagnostics/loggers");
            XmlNode entitypersisternode = section.SelectSingleNode("EntityPersisters");
            XmlNode cbindingssnode = section.SelectSingleNode("CriteriaBindings");
            XmlNode cachingsnode = section.SelectSingleNode("Caching");
            // All three nodes are required; if any one is absent, the else branch throws.
            if (datastorenode != null && brokersnode != null && objectdatastorenode != null)
            {
                String dsName, dsType;
                foreach (XmlNode n in datastorenode.ChildNodes)
                {
                    // Only comment nodes are skipped; on any other child a missing name or type
                    // attribute makes the indexer return null, and reading .Value then throws
                    // NullReferenceException.
                    if (n.NodeType == XmlNodeType.Comment) continue;

                    dsName = n.Attributes["name"].Value;
                    dsType = n.Attributes["type"].Value;
                    // A repeated data store name throws ArgumentException from Hashtable.Add and
                    // aborts the whole parse.
                    datastores.Add(dsName, new DataStoreConfiguration(dsName, Reflection.LoadType(dsType)));
                }

                // get the data store brokers
                String brokerName, brokerType;
                // Brokers must be parsed before the object data stores, which look them up by the
                // broker attribute.
                foreach (XmlNode n in brokersnode.ChildNodes)
                {
                    if (n.NodeType == XmlNodeType.Comment) continue;

                    brokerName = n.Attributes["name"].Value;
                    brokerType = n.Attributes["type"].Value;
                    brokers.Add(brokerName, new DataStoreBrokerConfiguration(brokerName, Reflection.LoadType(brokerType)));
                }

                // Persisters are optional, but they are read before the object data stores that
                // reference them through entityPersister.
                if (entitypersisternode != null)
                {
                    Type type;
                    String epName, epType;
                    NameValueCollection paramCollection;
                    XmlNode paramNode;
                    foreach (XmlNode n in entitypersisternode.ChildNodes)
                    {
                        if (n.NodeType == XmlNodeType.Comment) continue;

                        epName = n.Attributes["name"].Value;
                        epType = n.Attributes["type"].Value;
                        paramCollection = new NameValueCollection();
                        paramNode = n.SelectSingleNode("Params");
                        // Each persister needs a Params child, because SelectSingleNode returns
                        // null when it is absent. NameValueCollection.Add keeps repeated names, so
                        // two params named a with values 1 and 2 read back as "1,2".
                        foreach (XmlNode pn in paramNode.ChildNodes)
                        {
                            paramCollection.Add(pn.Attributes["name"].Value, pn.Attributes["value"].Value);
                        }
                        type = Reflection.LoadType(epType);
                        epers.Add(epName, new EntityPersisterConfiguration(type, paramCollection));
                    }
                }

                if (cbindingssnode != null)
                {
                    String criteriaName, spName;
                    foreach (XmlNode n in cbindingssnode.ChildNodes)
                    {
                        if (n.NodeType == XmlNodeType.Comment) continue;

                        // Bindings are keyed by the criteriaName attribute, not by a name
                        // attribute like the other tables.
                        criteriaName = n.Attributes["criteriaName"].Value;
                        spName = n.Attributes["storedProcedure"].Value;
                        bindings.Add(criteriaName, new CriteriaBindingConfiguration(criteriaName, spName));
                    }
                }

                // get the caching configuration
                if (cachingsnode != null)
                {
                    // Boolean.Parse accepts "true" or "false" in any letter case. A value such as
                    // "yes" throws, the empty catch swallows it, and caching stays off.
                    bool enabled = false;
                    if (cachingsnode.Attributes["enabled"] != null)
                    {
                        try
                        {
                            enabled = Boolean.Parse(cachingsnode.Attributes["enabled"].Value);
                        }
                        catch {}
                    }

                    caching.Enabled = enabled;

                    // Provider is optional; without it CachingProvider stays null even when
                    // caching is enabled.
                    XmlNode providerNode = cachingsnode.SelectSingleNode("Provider");
                    if (providerNode != null)
                    {
                        String providerName = providerNode.Attributes["name"].Value;
                        String providerType = providerNode.Attributes["type"].Value;
                        NameValueCollection paramCollection2 = new NameValueCollection();
                        XmlNode paramNode = providerNode.SelectSingleNode("Params");
                        foreach (XmlNode pn in paramNode.ChildNodes)
                        {
                            paramCollection2.Add(pn.Attributes["name"].Value, pn.Attributes["value"].Value);
                        }
                        Type type = Reflection.LoadType(providerType);
                        caching.CachingProvider = new CachingProviderConfiguration(type, paramCollection2);
                    }
                }

                // get the object stores
                String osName;
                bool setDefault;
                String brokerRef;
                String dataStoreRef;
                String eperRef;
                // Object data stores come last because each one resolves names against the
                // datastores, brokers and epers tables filled above.
                foreach (XmlNode n in objectdatastorenode.ChildNodes)
                {
                    if (n.NodeType == XmlNodeType.Comment) continue;

                    osName = n.Attributes["name"].Value;
                    setDefault = false;
                    if (n.Attributes["default"] != null)
                    {
                        try
                        {
                            // This uses the same lenient parse as caching. Several stores may be
                            // marked default; GetObjectDataStore(null) then returns whichever one
                            // Hashtable enumeration reaches first.
                            setDefault = Boolean.Parse(n.Attributes["default"].Value);
                        }
                        catch {}
                    }
                    brokerRef = n.Attributes["broker"].Value;
                    dataStoreRef = n.Attributes["dataStore"].Value;
                    // Reset on every pass so that a store without an entityPersister attribute
                    // does not inherit the previous store's reference.
                    eperRef = null;
                    if (n.Attributes["entityPersister"] != null)
                    {
                        eperRef = n.Attributes["entityPersister"].Value;
                    }

                    NameValueCollection paramCollection = new NameValueCollection();
                    // Params is required here too; a missing node gives null, and reading its
                    // ChildNodes throws.
                    XmlNode paramNode = n.SelectSingleNode("Params");
                    foreach (XmlNode pn in paramNode.ChildNodes)
                    {
                        paramCollection.Add(pn.Attributes["name"].Value, pn.Attributes["value"].Value);
                    }

                    // The Hashtable indexer returns null for an unknown key, so a dataStore,
                    // broker or entityPersister name that was not defined leaves that field null
                    // rather than raising an error here.
                    objectstores.Add(osName,
                    new ObjectDataStoreConfiguration(osName,
                                                     setDefault,
                                                     datastores[dataStoreRef] as DataStoreConfiguration,
                                                     brokers[brokerRef] as DataStoreBrokerConfiguration,
                                                     eperRef == null ? null : epers[eperRef] as EntityPersisterConfiguration,
                                                     paramCollection));
                }

                if (subdiagnosticsnode != null)
                {
                    String name, level;
                    foreach (XmlNode n in subdiagnosticsnode.ChildNodes)
                    {
                        if (n.NodeType == XmlNodeType.Comment) continue;

                        name = n.Attributes["name"].Value;
                        level = n.Attributes["level"].Value;
                        // Each child's level string is converted by Level.FromString and stored
                        // under its logger name, which GetLoggerLevel matches exactly or as a
                        // prefix.
                        loggers.Add(name, Level.FromString(level));
                    }
                }

                if (rootdiagnosticsnode != null)
                {
                    String level = rootdiagnosticsnode.Attributes["level"].Value;
                    // Added after the named loggers, so a logger element named "root" makes this
                    // Add throw ArgumentException.
                    loggers.Add("root", Level.FromString(level));
                }

                return new ConfigSettings(datastores, brokers, objectstores, loggers, epers, bindings, caching);
            }
            else
            {
                // The message does not say which of the three required nodes was missing.
                throw new ConfigurationErrorsException("Invalid configuration file.");
            }
        }
    }
}
