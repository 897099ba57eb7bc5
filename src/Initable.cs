/*
 * Marks types that need a setup call after construction, which Singleton makes before handing the
 * instance out.
 */
namespace AsposeBindings
{
	internal interface Initable
	{
		void init();
	}
}
