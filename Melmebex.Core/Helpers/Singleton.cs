/*
 * Lazily creates one shared instance of T per closed generic type, with thread-safe creation.
 */
using System;

namespace Melmebex.Core.Helpers
{
	public class Singleton<T> where T : class, new()
	{
		private static readonly object _lock = new object();

		private static T _instance;

		public static bool Instantiated
		{
			get
			{
				return _instance != null;
			}
		}

		public static T Instance
		{
			get
			{
				try
				{
					if (_instance == null)
					{
						lock (_lock)
						{
							if (_instance == null)
							{
								// The second null check inside the lock stops two racing threads
								// from both constructing T.
								_instance = new T();
							}
						}
					}
					return _instance;
				}
				catch (Exception exception)
				{
					Exception exception2 = exception;
					// Errors from construction are unwrapped to their innermost exception before
					// being rethrown.
					while (exception2.InnerException != null)
					{
						exception2 = exception2.InnerException;
					}
					throw exception2;
				}
			}
		}
	}
}
