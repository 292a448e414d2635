using System;

namespace ZenroLix
{
	/// <summary>
	/// An exception that remembers whether it was already written to the event log
	/// </summary>
	public class GalleniaException : Exception
	{
		/// <summary>
		/// Set once this exception has gone to the event log, so outer handlers can skip logging it
		/// a second time.
		/// </summary>
		private bool m_wasLogged = false;

		public bool WasLogged
		{
			get { return m_wasLogged; }
			set { m_wasLogged = value; }
		}
	}
}
