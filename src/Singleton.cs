/*
 * Provides one lazily created, initialized instance for each type T. Construction and init run
 * inside OnceCall, so concurrent first callers all get the same instance.
 */
namespace AsposeBindings
{
	class Singleton<T> where T : Initable, new()
	{
		static readonly OnceCall _onceInit = new OnceCall(delegate ()
		{
			_instance = new T();
			_instance.init();
		});

		static T _instance;

		public static T getInstance()
		{
			_onceInit.call();
			Utils.assert(_instance != null, "Unexpected null _instance");
			return _instance;
		}
	}
}
