using System;
using System.Web;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Specialized;
using System.Configuration;

using Retina.Configuration;
using Retina.Utility;
using Retina;

[assembly: SecurityPermissionAttribute(SecurityAction.RequestMinimum, UnmanagedCode = true)]

namespace Retina
{
    /// <summary>
    /// Summary description for ObjectContext.
    /// </summary>
    public sealed class ObjectContext
    {
        /// <summary>
        /// Default command timeout is 30 seconds
        /// </summary>
        private const int DEFAULT_COMMAND_TIMEOUT = 30;
        /// <summary>
        /// Application domains change depending on web or non-web application. So we use a hard coded folder here.
        /// </summary>
        private const string LocalFolder = @"./";

        #region constructors

        /// <summary>
        /// creates an object context using the default configured data store
        /// </summary>
        public ObjectContext()
        {
            // _id is static, so only the first context or LoadConfig call in the process records
            // the code bases that the configuration search uses; later contexts reuse them.
            if (_id == Guid.Empty)
            {
                _id = Guid.NewGuid();
                _idlocal = Guid.NewGuid();

                // Assumes we are dealing with a web application only if the HttpContext is not null
                // and we actually are in an executable
                if (HttpContext.Current == null && Assembly.GetEntryAssembly() != null)
                {
                    // In a desktop or service process the primary path is the entry executable,
                    // and the local path is the assembly that called this constructor.
                    _callingAssembly[_id] = Assembly.GetEntryAssembly().CodeBase;
                    _callingAssembly[_idlocal] = Assembly.GetCallingAssembly().CodeBase;
                }
                else
                {
                    // Under ASP.NET, or when there is no entry assembly, the primary path is the
                    // constructor's caller and the local path is this library.
                    _callingAssembly[_id] = Assembly.GetCallingAssembly().CodeBase;
                    _callingAssembly[_idlocal] = Assembly.GetExecutingAssembly().CodeBase;
                }
            }
            // The configuration search runs only once per process; later contexts reuse the
            // settings it found, or the null it left.
            LoadConfig();

            // -- Try to generate the object store as requested by the user. We don't trap any error 
            // -- so if it fails, the caller get the info.

            if (Configuration != null)
            {
                // A null name asks for the default store. If none is configured, _broker stays
                // null and every broker call later throws RetinaPersistenceException.
                ObjectDataStoreConfiguration dsConfig = _settings.GetObjectDataStore(null);

                // Check that we have a default store available
                if (dsConfig != null)
                {
                    object[] parms = {dsConfig.Parameters};
                    // The data store type needs a constructor taking the store's parameter
                    // collection as its only argument.
                    IDataStore store = (IDataStore)Activator.CreateInstance(dsConfig.DataStore.Type, parms);

                    if (dsConfig.EntityPersister != null)
                    {
                        NameValueCollection _parms = ParametersHelper.ResolveParameters(dsConfig.Parameters, dsConfig.EntityPersister.Parameters);

                        // Persister keys that are absent from the resolved set are appended, so
                        // every persister parameter reaches the persister's constructor.
                        List<String> keys = new List<String>(_parms.AllKeys);
                        for (int key = 0; key < dsConfig.EntityPersister.Parameters.Count; key++)
                        {
                            if (!keys.Contains(dsConfig.EntityPersister.Parameters.GetKey(key)))
                            {
                                _parms.Add(dsConfig.EntityPersister.Parameters.GetKey(key), dsConfig.EntityPersister.Parameters[key]);
                            }
                        }

                        object[] _eParams = { _parms };
                        IEntityPersister persister = (IEntityPersister)Activator.CreateInstance(dsConfig.EntityPersister.Type, _eParams);
                        // The persister is attached before the broker is built, so the broker gets
                        // a store that is already complete.
                        store.SetPersister(persister);
                    }

                    object[] parm = { store };
                    // The broker type needs a constructor taking the IDataStore as its only
                    // argument.
                    IDataStoreBroker broker =
                        (IDataStoreBroker)Activator.CreateInstance(dsConfig.DataStoreBroker.Type, parm);
                    // The fields are assigned only after all three objects are created, so a
                    // failing CreateInstance leaves them unset.
                    _broker = broker;
                    _dataStore = store;
                    _name = dsConfig.Name;
                }
            }
        }

        /// <summary>
        /// creates an object context and switches it to the named object store configuration.
        /// </summary>
        public ObjectContext(String objectStore)
        {
            if (_id == Guid.Empty)
            {
                _id = Guid.NewGuid();
                _idlocal = Guid.NewGuid();

                // Assumes we are dealing with a web application only if the HttpContext is not null
                // and we actually are in an executable
                if (HttpContext.Current == null && Assembly.GetEntryAssembly() != null)
                {
                    _callingAssembly[_id] = Assembly.GetEntryAssembly().CodeBase;
                    _callingAssembly[_idlocal] = Assembly.GetCallingAssembly().CodeBase;
                }
                else
                {
                    _callingAssembly[_id] = Assembly.GetCallingAssembly().CodeBase;
                    _callingAssembly[_idlocal] = Assembly.GetExecutingAssembly().CodeBase;
                }
            }
            LoadConfig();

            // -- Try to generate the object store as requested by the user. We don't trap any error 
            // -- so if it fails, the caller get the info.

            if (Configuration != null)
            {
                ObjectDataStoreConfiguration dsConfig = _settings.GetObjectDataStore(null);

                // Check that we have a default store available
                if (dsConfig != null)
                {
                    object[] parms = {dsConfig.Parameters};
                    IDataStore store = (IDataStore)Activator.CreateInstance(dsConfig.DataStore.Type, parms);

                    if (dsConfig.EntityPersister != null)
                    {
                        NameValueCollection _parms = ParametersHelper.ResolveParameters(dsConfig.Parameters, dsConfig.EntityPersister.Parameters);
                        object[] _eParams = { _parms };
                        IEntityPersister persister = (IEntityPersister)Activator.CreateInstance(dsConfig.EntityPersister.Type, _eParams);
                        store.SetPersister(persister);
                    }

                    object[] parm = { store };
                    IDataStoreBroker broker =
                        (IDataStoreBroker)Activator.CreateInstance(dsConfig.DataStoreBroker.Type, parm);
                    _broker = broker;
                    _dataStore = store;
                    _name = dsConfig.Name;
                }
            }
            // The default store is built first and then switched. If the name matches the default
            // store's name, SetObjectDataStore returns early and the default is kept.
            SetObjectDataStore(objectStore);
        }

        #endregion constructors

        #region interface methods

        /// <summary>
        /// Returns the Object Context ID for the current object context
        /// </summary>
        public Guid ObjectContextId
        {
            get { return _id; }
        }

        /// <summary>
        /// returns the Entity Broker name for the current Entity Broker
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// Default Command Timeout used by the new Object Context
        /// </summary>
        public static int DefaultCommandTimeout
        {
            get { return _commandTimeout; }
            set { _commandTimeout = value; }
        }

        /// <summary>
        /// This allows the user to configure which object store will be used for this object context
        /// </summary>
        public void SetObjectDataStore(String name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            // -- This is to allow previously opened PB objects to connect to the same DB even if it's stored for a 
            // -- a different configuration. i.e.; Store an object in the Northwind database whose connectionString
            // -- doesn't match the ConfigurationString property in the current App.config entry of the same name.
            if (name == _name)
                return;

            // Configuration retries LoadConfig only while no load has completed; once a search
            // finds no file, this keeps throwing.
            if (Configuration == null)
                throw new RetinaCriticalException("Configuration file not loaded.");

            ObjectDataStoreConfiguration dsConfig = _settings.GetObjectDataStore(name);
            if (dsConfig == null)
                throw new ConfigurationErrorsException(string.Format("ObjectBroker definition {0} not found in config file {1}.", name, _configFile));

            // Nothing is assigned until the broker exists, so a failed switch leaves the previous
            // store and broker in place.
            IDataStore store = (IDataStore)Activator.CreateInstance(dsConfig.DataStore.Type, dsConfig.Parameters);

            if (dsConfig.EntityPersister != null)
            {
                NameValueCollection _parms = ParametersHelper.ResolveParameters(dsConfig.Parameters, dsConfig.EntityPersister.Parameters);
                object[] _eParams = { _parms };
                IEntityPersister persister = (IEntityPersister)Activator.CreateInstance(dsConfig.EntityPersister.Type, _eParams);
                store.SetPersister(persister);
            }

            object[] parm = { store };
            // The same constructor contracts apply as in the constructors: store(parameters),
            // persister(parameters), broker(store).
            IDataStoreBroker broker = (IDataStoreBroker)Activator.CreateInstance(dsConfig.DataStoreBroker.Type, parm);
            _broker = broker;
            _dataStore = store;
            _name = dsConfig.Name;
        }

        /// <summary>
        /// Get the configuration for the current object context.
        /// </summary>
        public static ConfigSettings Configuration
        {
            get
            {
                // LoadConfig does nothing once a load has completed, so this can still return null
                // when no configuration file was found.
                if (_settings == null)
                    LoadConfig();
                return _settings;
            }
        }

        /// <summary>
        /// Executes the validate method for the current Entity on the current Broker.
        /// </summary>
        /// <param name="entity">The Entity to validate.</param>
        /// <returns>Array containing the validate errors if any; null if none.</returns>
        public ValidationError[] Validate(Entity entity)
        {
            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            // Returns null when the entity has no validation errors.
            return _broker.Validate(entity);
        }

        /// <summary>
        /// causes the input Entity3 object to be saved, along with all it's composite Entity objects
        /// </summary>
        public Entity Persist(Entity entity)
        {
            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            return _broker.Persist(entity);
        }

        /// <summary>
        /// deletes the entity, along with any child objects as indicated by the cascade delete configuration of the entity.
        /// this function has no ultimate effect to the underlying database. it just removes the object 
        /// in the dataset, through which the function commit() will delete underlying database objects.
        /// </summary>
        public void Delete(Entity entity)
        {
            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            _broker.Delete(entity);
        }

        /// <summary>
        /// Deletes an entity based on the type and id
        /// </summary>
        /// <typeparam name="T">Type of the entity to remove</typeparam>
        /// <param name="entityId">Id of the entity to remove</param>
        public void Delete<T>(object entityId)
        {
            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            _broker.Delete(typeof(T), entityId);
        }

        /// <summary>
        /// Deletes an entity based on the type and id
        /// </summary>
        /// <param name="entityType">Type of the entity to remove</param>
        /// <param name="entityId">Id of the entity to remove</param>
        public void Delete(System.Type entityType, object entityId)
        {
            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            _broker.Delete(entityType, entityId);
        }

        /// <summary>
        /// Delete all matching entities as retrieved from the criteria.
        /// </summary>
        public void Delete(Criteria criteria)
        {
            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            _broker.DeleteMatches(criteria);
        }

        public T Retrieve<T>(object entityId)
        {
            // Unboxing cast; an entity of another type raises InvalidCastException.
            return (T)Retrieve(typeof(T), entityId);
        }

        /// <summary>
        /// retrieves an object of the given type (class) using the given entity_id, with all normal child objects retrieved. 
        /// The exact objects retrieved is configured in a resource file.
        /// </summary>
        public object Retrieve(System.Type entityType, object entityId)
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            return _broker.Retrieve(entityType, entityId);
        }

        /// <summary>
        /// retrieves an object of the given type (class) using the given entity_id, with all normal child objects retrieved. 
        /// The exact objects retrieved is configured in a resource file.
        /// </summary>
        public object Retrieve(System.Type entityType, object entityId, int maxDepth)
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            return _broker.Retrieve(entityType, entityId, maxDepth);

        }

        /// <summary>
        /// retrieves object(s) that match the input criteria. matching criteria syntax is specified in 
        /// the documentation class "criteria".
        /// </summary>
        public IEntitySet Retrieve(Criteria criteria)
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            return _broker.RetrieveMatches(criteria);
        }
        public IList<T> Retrieve<T>(Criteria criteria) where T : Entity
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            return _broker.RetrieveMatches<T>(criteria);
        }

        public IEntitySet Retrieve(Criteria criteria, int maxDepth)
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            return _broker.RetrieveMatches(criteria, maxDepth);
        }

        public EntityReader<T> RetrieveReader<T>(Criteria criteria) where T : class
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            // With no maxDepth given, int.MaxValue is passed as the depth.
            return _broker.RetrieveEntityReader<T>(null, criteria, int.MaxValue);
        }

        public EntityReader<T> RetrieveReader<T>(Criteria criteria, int maxDepth) where T : class
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            return _broker.RetrieveEntityReader<T>(null, criteria, maxDepth);
        }

        public EntityReader<T> RetrieveReader<T>(object appContext, Criteria criteria) where T : class
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            return _broker.RetrieveEntityReader<T>(appContext, criteria, int.MaxValue);
        }

        public EntityReader<T> RetrieveReader<T>(object appContext, Criteria criteria, int maxDepth) where T : class
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            return _broker.RetrieveEntityReader<T>(appContext, criteria, maxDepth);
        }

        public IEnumerable RetrieveEnumerable(Criteria criteria)
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            return _broker.RetrieveEnumerable(null, criteria, int.MaxValue);
        }

        public IEnumerable RetrieveEnumerable(Criteria criteria, int maxDepth)
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            return _broker.RetrieveEnumerable(null, criteria, maxDepth);
        }

        public IEnumerable RetrieveEnumerable(object appContext, Criteria criteria, int maxDepth)
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            return _broker.RetrieveEnumerable(appContext, criteria, maxDepth);
        }

        /// <summary>
        /// Check if the specified criteria return at least 1 match
        /// </summary>
        public bool Exists(Criteria criteria)
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            // Counts every match rather than stopping at the first; 0 gives false and any positive
            // count gives true.
            return _broker.RetrieveMatchCount(criteria) >= 1;
        }

        /// <summary>
        /// begins the transation
        /// </summary>
        public void BeginTransaction()
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            _broker.BeginTransaction();
        }

        /// <summary>
        /// commits the changes made. BeginTransaction *must* be called explicitly before commit() is called.
        /// </summary>
        public void Commit()
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            // BeginTransaction must be called first; otherwise the result depends on the broker.
            _broker.Commit();
        }

        /// <summary>
        /// rollback everything done since last commit().
        /// BeginTransaction *must* be called explicitly before rollback() is called.
        /// </summary>
        public void Rollback()
        {
            // Verify that a configuration object has been loaded
            if (_settings == null)
                LoadConfig();

            if (_broker == null)
                throw new RetinaPersistenceException("Broker not loaded.");

            _broker.Rollback();
        }

        #endregion interface methods

        #region Public Methods

        /// <summary>
        /// Returns the current Data Store the broker is connected to.
        /// </summary>
        public IDataStore CurrentDataStore
        {
            get { return _dataStore; }
        }

        /// <summary>
        /// Returns the current Broker used to broke access to persisted entities
        /// </summary>
        public IDataStoreBroker CurrentBroker
        {
            get
            {
                return _broker;
            }
        }

        /// <summary>
        /// Returns a list of all configured data stores.
        /// </summary>
        public ObjectDataStoreConfiguration[] DefinedObjectStores
        {
            get
            {
                if (Configuration == null)
                    return null;

                Hashtable list = Configuration.DefinedObjectDataStores;
                if (list == null)
                    return null;

                // The array order follows Hashtable enumeration, not the order of the stores in
                // the file.
                ObjectDataStoreConfiguration[] _stores = new ObjectDataStoreConfiguration[list.Count];
                list.Values.CopyTo(_stores, 0);
                return _stores;
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// loads the configuration file found next to the calling assembly, the local assembly
        /// or the web application.
        /// </summary>
        private static void LoadConfig()
        {
            // When Configuration is read before any context exists, this records the code bases as
            // seen from inside this library.
            if (_id == Guid.Empty)
            {
                _id = Guid.NewGuid();
                _idlocal = Guid.NewGuid();

                // Assumes we are dealing with a web application only if the HttpContext is not null
                // and we actually are in an executable
                if (HttpContext.Current == null && Assembly.GetEntryAssembly() != null)
                {
                    _callingAssembly[_id] = Assembly.GetEntryAssembly().CodeBase;
                    _callingAssembly[_idlocal] = Assembly.GetCallingAssembly().CodeBase;
                }
                else
                {
                    _callingAssembly[_id] = Assembly.GetCallingAssembly().CodeBase;
                    _callingAssembly[_idlocal] = Assembly.GetExecutingAssembly().CodeBase;
                }
            }

            // Double-checked lock, so concurrent first callers run the file search only once.
            if (!_configurationLoaded)
            {
                lock (syncLock)
                {
                    if (!_configurationLoaded)
                    {
                        try
                        {
                            // -- Try to first use the registered unique DLL code base path, then try the local calling DLL code base path.

                            // -- Assembly that called new PersistenceBroker() (first Entity3 loaded)
                            string _primary = (string)_callingAssembly[_id];

                            // -- Local executing assembly base for retrieving configuration (the PersistenceBroker itself)
                            string _local = (string)_callingAssembly[_idlocal];

                            // -- Turn the file:/// CodeBase into a local path
                            if (!String.IsNullOrEmpty(_primary) && _primary.StartsWith("file:///"))
                                _primary = new Uri(_primary).LocalPath;

                            if (!String.IsNullOrEmpty(_local) && _local.StartsWith("file:///"))
                                _local = new Uri(_local).LocalPath;

                            // -- remove file:// from the network URI
                            if (!String.IsNullOrEmpty(_primary) && _primary.StartsWith(@"file://"))
                                _primary = @"\\" + _primary.Substring(7);
                            if (!String.IsNullOrEmpty(_local) && _local.StartsWith(@"file://"))
                                _local = @"\\" + _local.Substring(7);

                            // Outside ASP.NET the search order is <primary>.config, <assembly
                            // name>.config and Retina.config beside the primary, then the same
                            // three beside the local assembly. The first file that yields settings
                            // wins.
                            if (HttpContext.Current == null)
                            {
                                // -- Check for configuration files in the DLL home directory from the CodeBase of 
                                // -- the calling DLL, then from the local DLL

                                #region Entity3
                                // -- First try the entity assembly (primary) config file
                                _configFile = _primary + ".config";
                                // A file that exists but yields null settings lets the search go
                                // on to the next candidate.
                                if (File.Exists(_configFile))
                                {
                                    _settings = RetinaConfiguration.GetSettings(_configFile);
                                } // if (File.Exists(_configFile))

                                // -- Then trye the entity assembly (primary) config file as not  using the extension (if the main assembly is an .exe for example.
                                if (_settings == null)
                                {
                                    FileInfo fInfo = new FileInfo(_primary);
                                    // GetAssemblyName throws when the path is not an assembly; the
                                    // catch below rethrows it as RetinaConfigurationException.
                                    AssemblyName name = AssemblyName.GetAssemblyName(_primary);

                                    // E.g. for C:/app/bin/app.exe this tries
                                    // C:/app/bin/app.config.
                                    _configFile = Path.Combine(fInfo.DirectoryName, name.Name + ".config");
                                    if (File.Exists(_configFile))
                                    {
                                        _settings = RetinaConfiguration.GetSettings(_configFile);
                                    } // if (File.Exists(_configFile))
                                } // if (_settings == null)

                                // -- and try the Retina.config file of the entity assembly if the previous files failed
                                if (_settings == null)
                                {
                                    FileInfo fInfo = new FileInfo(_primary);

                                    _configFile = Path.Combine(fInfo.DirectoryName, "Retina.config");
                                    if (File.Exists(_configFile))
                                    {
                                        _settings = RetinaConfiguration.GetSettings(_configFile);
                                    } // if (File.Exists(_configFile))
                                } // if (_settings == null)
                                #endregion Entity3

                                #region Retina.NET
                                // -- Try the local DLL config files
                                if (_settings == null)
                                {
                                    _configFile = _local + ".config";
                                    if (File.Exists(_configFile))
                                    {
                                        _settings = RetinaConfiguration.GetSettings(_configFile);
                                    } // if (File.Exists(_configFile))
                                } // if (_settings == null)

                                // -- Then the local DLL config file as not using the extension
                                if (_settings == null)
                                {
                                    FileInfo fInfo = new FileInfo(_local);
                                    AssemblyName name = AssemblyName.GetAssemblyName(_local);

                                    _configFile = Path.Combine(fInfo.DirectoryName, name.Name + ".config");
                                    if (File.Exists(_configFile))
                                    {
                                        _settings = RetinaConfiguration.GetSettings(_configFile);
                                    } // if (File.Exists(_configFile))
                                } // if (_settings == null)

                                // -- and try the Retina.config file of the local Retina.NET assembly if the previous files failed
                                if (_settings == null)
                                {
                                    FileInfo fInfo = new FileInfo(_local);

                                    _configFile = Path.Combine(fInfo.DirectoryName, "Retina.config");
                                    if (File.Exists(_configFile))
                                    {
                                        _settings = RetinaConfiguration.GetSettings(_configFile);
                                    } // if (File.Exists(_configFile))
                                } // if (_settings == null)
                                #endregion Retina.NET
                            }
                            else
                            {
                                // -- Look for configuration localy to the web application. 

                                #region Retina.NET
                                _configFile = HttpContext.Current.Server.MapPath(LocalFolder + "Web.config");

                                // MapPath on "./" resolves against the current request's folder,
                                // so this pair is tried before the application root.
                                if (File.Exists(_configFile))
                                {
                                    _settings = RetinaConfiguration.GetSettings(_configFile);
                                } // if (File.Exists(_configFile))

                                if (_settings == null)
                                {
                                    _configFile = HttpContext.Current.Server.MapPath(LocalFolder + "Retina.config");

                                    if (File.Exists(_configFile))
                                    {
                                        _settings = RetinaConfiguration.GetSettings(_configFile);
                                    } // if (File.Exists(_configFile))
                                } // if (_settings == null)
                                #endregion
                                #region Entity3 / Others
                                // -- Otherwise look for the web application Web.config / Entity3.config files
                                string _web = HttpContext.Current.Server.MapPath(HttpContext.Current.Request.ApplicationPath);

                                // This pair uses the application root, so it differs from the
                                // first pair only for requests in a subfolder.
                                if (_settings == null)
                                {
                                    _configFile = _configFile = Path.Combine(_web, "Web.config");
                                    if (File.Exists(_configFile))
                                    {
                                        _settings = RetinaConfiguration.GetSettings(_configFile);
                                    } // if (File.Exists(_configFile))
                                } // if (_settings == null)

                                if (_settings == null)
                                {
                                    _configFile = _configFile = Path.Combine(_web, "Retina.config");

                                    if (File.Exists(_configFile))
                                    {
                                        _settings = RetinaConfiguration.GetSettings(_configFile);
                                    } // if (File.Exists(_configFile))
                                } // if (_settings == null)
                                #endregion
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure, including path or assembly-name errors, surfaces as one
                            // RetinaConfigurationException that keeps the cause as its inner
                            // exception.
                            string message =
                                "Configuration failed to load or process.Please verify that the configuration file is well formed, includes the needed information and matches the running Retina.NET version. Verify the inner exception for more details on the error.";

                            throw new RetinaConfigurationException(message, ex);
                        }
                    }
                }
                // Set even when no file was found, so the search is never repeated; after a thrown
                // exception it stays false, and the next call searches again.
                _configurationLoaded = true;
            }
        }

        #endregion Private Methods

        #region Data Members

        /// <summary>
        /// ObjectContext Identifier to help identify the calling assembly
        /// </summary>
        private static Guid _id = Guid.Empty;
        /// <summary>
        /// Key under which the local (library-side) code base is stored in _callingAssembly.
        /// </summary>
        private static Guid _idlocal = Guid.Empty;
        private static String _configFile = null;
        /// <summary>
        /// volatile so a thread that sees _configurationLoaded also reads the settings written
        /// under the lock.
        /// </summary>
        private static volatile ConfigSettings _settings = null;
        /// <summary>
        /// Maps _id to the primary code base and _idlocal to the local code base.
        /// </summary>
        private static Hashtable _callingAssembly = new Hashtable();
        private static object syncLock = new object();

        /// <summary>
        /// Timeout to use when opening a database connection. 
        /// </summary>
        private static int _commandTimeout = DEFAULT_COMMAND_TIMEOUT;

        /// <summary>
        /// Prevents concurrent configuration loads.
        /// </summary>
        private static bool _configurationLoaded = false;

        /// <summary>
        /// Current Broker implementation used when handling retrieves and updates.
        /// </summary>
        private IDataStoreBroker _broker = null;

        /// <summary>
        /// Current Data Store being handled by the broker.
        /// </summary>
        private IDataStore _dataStore = null;

        /// <summary>
        /// Name of the current data store configuration being used by the object context.
        /// </summary>
        private String _name;

        #endregion Data Members
    }
}
