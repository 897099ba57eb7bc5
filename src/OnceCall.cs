/*
 * Runs an action once across threads by checking a flag before and after taking a lock.
 */
using System;

namespace AsposeBindings
{
	class OnceCall
	{
		readonly Action _functor;
		bool _called;
		readonly object _lock = new object();

		public OnceCall(Action functor)
		{
			_functor = functor;
		}

		public void call()
		{
			if (!_called)
			{
				lock (_lock)
				{
					if (!_called)
					{
						_functor();
						// The flag is set only after the action returns, so an action that throws
						// leaves it clear and the next call runs the action again.
						_called = true;
					}
				}
			}
		}
	}
}
