/*
 * Guards against running two copies of the application by using a named system mutex that is
 * shared across processes. Validate should be called once at startup, and Release at shutdown.
 */
using NLog;
using System.Threading;
namespace Melmebex.Core.Helpers
{
	public static class SingleInstance
	{
		private static Logger log = LogManager.GetCurrentClassLogger();
		private static Mutex mutex = null;
		public static bool Validate(string name)
		{
			bool result;
			try
			{
				if (SingleInstance.mutex == null)
				{
					SingleInstance.mutex = new Mutex(false, name);
				}
				// With a zero timeout, WaitOne returns at once: true means this process now owns
				// the mutex, and false means another holder owns it.
				result = SingleInstance.mutex.WaitOne(0);
			}
			catch (System.Exception ex)
			{
				SingleInstance.log.Warn(ex, "No se pudo validar una instancia única de la aplicación con el nombre = " + name);
				result = false;
			}
			return result;
		}
		public static bool Release()
		{
			try
			{
				if (SingleInstance.mutex == null)
				{
					return false;
				}
				// ReleaseMutex is called only if the wait confirms ownership.
				if (SingleInstance.mutex.WaitOne(500))
				{
					SingleInstance.mutex.ReleaseMutex();
				}
				SingleInstance.mutex.Close();
			}
			catch (System.Exception ex)
			{
				SingleInstance.log.Warn(ex, "Auto-generated method stub");
				return false;
			}
			return true;
		}
	}
}
