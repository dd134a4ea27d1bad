using System;
using System.Configuration;

using Retina.Configuration;
using Retina.Caching;

namespace Retina
{
	/// <summary>
	/// Caching for Entity proxies using a standard OO cache pattern.
	/// </summary>
	public static class CacheManager
	{
		private static object syncRoot = new Object();
        /// <summary>
        /// The field is volatile so the unlocked first check in Instance sees a fully constructed
        /// provider published by another thread.
        /// </summary>
        private static volatile ICachingProvider instance;

		/// <summary>
		/// Access to the EntityCache default instance.
		/// </summary>
		public static ICachingProvider Instance
		{
			get
			{
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            // The provider type must have a constructor that takes the configured
                            // parameters as its only argument.
                            EntityCachingConfiguration cachingConfig = ObjectContext.Configuration.GetCachingConfiguration();

                            if ((cachingConfig != null) && (cachingConfig.CachingProvider != null))
                                instance = (ICachingProvider)System.Activator.CreateInstance(cachingConfig.CachingProvider.Type, new Object[] { cachingConfig.CachingProvider.Parameters });
                            else
                                throw new RetinaConfigurationException("Caching configuration not found or invalid.");
                        }
                    }
                }
				// A failed configuration lookup throws and leaves instance null, so each later
				// access retries the lookup.
				return instance;
			}
		}

        /// <summary>
        /// Returns <see langword="true" /> if caching is enabled in the configuration.
        /// </summary>
        public static bool CachingEnabled
        {
            // A missing configuration, or a missing caching section, means caching is off, so this
            // never throws where Instance would.
            get { return ObjectContext.Configuration != null && ObjectContext.Configuration.GetCachingConfiguration() != null && ObjectContext.Configuration.GetCachingConfiguration().Enabled;  }
        }
	}
}
