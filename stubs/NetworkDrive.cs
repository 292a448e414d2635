// Stand-in for Windows' mapping of a network share to a drive. Here a remote PC's share
// \\NAME\C$ is the folder of that literal name in the program's working folder; mapping fails
// as on Windows (IOException) when the share cannot be reached.
using System.IO;

namespace ZenroLix
{
	public class NetworkDrive
	{
		private string m_shareName = string.Empty;

		public string ShareName
		{
			get { return m_shareName; }
			set { m_shareName = value; }
		}

		public void MapDrive()
		{
			if (!Directory.Exists(m_shareName))
				throw new IOException("The network path " + m_shareName + " was not found.");
		}

		public void UnMapDrive()
		{
			// the folder stays where it is: there is no mapping to remove
		}
	}
}
