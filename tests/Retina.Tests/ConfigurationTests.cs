/*
 * Builds an ObjectContext with no arguments and checks that it is named Retina, uses a Postgre7
 * data store and persister, and has caching on, then creates Tag's table, persists a Tag and reads
 * it back by id.
 */
using Retina;
using Retina.Configuration;
using Xunit;

namespace Retina.Tests
{
	public class ConfigurationTests
	{
		[Fact]
		public void ObjectContextBuildsTheDefaultStoreFromRetinaConfig()
		{
			ObjectContext context = new ObjectContext();
			Assert.Equal("Retina", context.Name);
			Assert.IsType<Retina.DataStore.Postgre.Postgre7DataStore>(context.CurrentDataStore);
			Assert.IsType<Retina.DataStore.Postgre.Postgre7EntityPersister>(context.CurrentDataStore.GetPersister());
			Assert.True(CacheManager.CachingEnabled);

			context.CurrentDataStore.GetBuilder().CreateTable(typeof(Tag), true);
			context.Persist(new Tag { Id = 9, Label = "configured" });
			Assert.Equal("configured", context.Retrieve<Tag>(9).Label);
		}
	}
}
