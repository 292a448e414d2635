/*
 * Both constructors are private and empty, so nothing outside can instantiate it.
 */
using System.Net;

namespace ZenroLix
{
	public class Pinger
	{
		private Pinger(string name)
		{
		}

		private Pinger(IPAddress ipAddress)
		{
		
		}
	}
}
