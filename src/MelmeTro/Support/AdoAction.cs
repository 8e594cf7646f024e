/*
 * Overridable hook that callers run against a connection; the base version does nothing.
 */
namespace MelmeTro.Support 
{
	public class AdoAction
	{
		public virtual void Run(CacheConnection connection)
		{
		}
	}
}
