using System;
using System.Net;
using System.Collections;

namespace ZenroLix
{
	/// <summary>
	/// A wrapper around an ArrayList of IPRangeEntry 
	/// </summary>
	public class IPRange : IEnumerable
	{
		const char IP_RANGES_SEPARATOR = ';';
		/// <summary>
		/// Holds IPRangeEntry items in insertion order, and enumeration walks them in that order.
		/// Overlapping ranges yield repeated addresses.
		/// </summary>
		private ArrayList ipRanges = new ArrayList();
		

		/// <summary>
		/// Creates an empty IP range
		/// </summary>
		public IPRange()
		{}

		/// <summary>
		/// Create a new plage based on a string of IP RANGES
		/// </summary>
		/// <param name="strIPRanges">Using the IP ranges separator as separator</param>
		public IPRange(string strIPRanges)
		{
			// Null or empty input only logs a warning and leaves the range empty.
			if (strIPRanges != null && strIPRanges.Length > 0)
			{
				string[] ipRangeStringList  = strIPRanges.Split(IP_RANGES_SEPARATOR);
				
				foreach (string strIpRangeItem in ipRangeStringList)
				{
					GalleniaEventLog.LogInformation("Adding IP range: " + strIpRangeItem, GalleniaEventLog.EventLogLevel.debug);
					// A bad item throws here and aborts construction. An empty item, such as one
					// from a trailing ';', reaches ParseIP as "" and is rejected.
					Add(strIpRangeItem);
				}
			}
			else
				GalleniaEventLog.LogWarning("No IP range filter specified \r\n");
		}

		/// <summary>
		/// Creates a new IPRange objet based on two IPs given
		/// </summary>
		/// <param name="fromIP">The IP to start the range from</param>
		/// <param name="toIP">The IP to end the range at</param>
		public IPRange(string fromIP, string toIP)
		{
			this.Add(fromIP, toIP);
		}

		/// <summary>
		/// Add a range based on IPs
		/// </summary>
		/// <param name="ipRange">String representing the IP range</param>
		public void Add(string ipRange)
		{
			// "a-b" is a range and "a" a single address; more than one '-' throws.
			string[] s = ipRange.Split('-');
			if(s.Length == 2)
				Add(s[0], s[1]);
			else if(s.Length == 1)
				Add(s[0], s[0]);
			else
				throw new Exception("Invalid arguments to IPRange Add(ipRange) method.");
		}

		/// <summary>
		/// Returns true if the given ip is resides in the range
		/// </summary>
		/// <param name="IPAddress"></param>
		/// <returns></returns>
		public bool IsInRange(string IPAddress)
		{
			bool ret = false;
			foreach(string ip in this)
			{
				if(ip == IPAddress)
				{
					ret = true;
					break;
				}
			}
			return ret;
		}

		/// <summary>
		/// Add a plage based on two IPs
		/// </summary>
		/// <param name="fromIP">The IP to star the range from</param>
		/// <param name="toIP">The IP to end the range at</param>
		public void Add(string fromIP, string toIP)
		{
			uint fromIP_uint = ParseIP(fromIP);
			uint toIP_uint = ParseIP(toIP);
			if(fromIP_uint == 0 || toIP_uint == 0 || (uint)IPAddress.NetworkToHostOrder((int)fromIP_uint) > (uint)IPAddress.NetworkToHostOrder((int)toIP_uint))
				throw new Exception("Invalid arguments to IPRange Add(fromIP, toIP) method.");
				
			ipRanges.Add(new IPRangeEntry(fromIP_uint, toIP_uint));
		}

		/// <summary>
		/// Return the ith plage of IPs
		/// </summary>
		internal IPRangeEntry this[int index]
		{
			get
			{
				return (IPRangeEntry)ipRanges[index];
			}
		}

		/// <summary>
		/// Parse the IP address of ASCII value and store it on 4 bytes
		/// </summary>
		/// <param name="IPNumber">The IP address to parse</param>
		/// <returns>The IP value stored on 4 bytes</returns>
		private uint ParseIP(string IPNumber)
		{
			uint intIP = 0;

            string[] ipParts = IPNumber.Split('.');
			if (ipParts.Length == 4)
			{
				// Putting the first octet in the low byte gives the layout IPAddress(long)
				// expects, so Current can build the address straight from this value.
				intIP = (uint)(Convert.ToInt32(ipParts[3]) << 24);
				intIP += (uint)(Convert.ToInt32(ipParts[2]) << 16);
				intIP += (uint)(Convert.ToInt32(ipParts[1]) << 8);
				intIP += (uint)Convert.ToInt32(ipParts[0]);
			}
			return intIP;
		}

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new IPRangeEnumerator(ipRanges);
		}

		#endregion
	}

	/// <summary>
	/// Basically holds a From IP address and a To IP Address
	/// </summary>
	internal class IPRangeEntry
	{
		private uint from_IP;
		private uint to_IP;

		public IPRangeEntry(uint fromIP,uint toIP)
		{
			from_IP = fromIP;
			to_IP = toIP;
		}

		public uint FromIP
		{
			get{ return from_IP;}
		}

		public uint ToIP
		{
			get{ return to_IP;}
		}
	}

	/// <summary>
	/// An enumerator of IP addresses based on an ArrayList of IPRangeEntry
	/// </summary>
	internal class IPRangeEnumerator : IEnumerator
	{
		public IPRangeEnumerator(ArrayList ipRanges)
		{
			this.ipRanges = ipRanges;
		}

		ArrayList ipRanges;
		uint currentIP_asLong = 0;
		/// <summary>
		/// -1 before the first MoveNext or after Reset, and -2 once all ranges are used up.
		/// </summary>
		int ipRangesCurrentIndex = -1;

		#region IEnumerator Members

		/// <summary>
		/// Get the IP address this enumerator points to
		/// </summary>
		public object Current
		{
			get
			{
				if(ipRangesCurrentIndex == -1  ||  currentIP_asLong == 0)
					throw new InvalidOperationException("Enumerator at Reset position - you must first call MoveNext.");
				else
					return new IPAddress(currentIP_asLong).ToString();
			}
		}

		/// <summary>
		/// Point the emulator to the next IP address
		/// </summary>
		/// <returns></returns>
		public bool MoveNext()
		{
			//if we are already at the end, or the range is empty, there's nothing to move next to...
			if(ipRangesCurrentIndex == -2 || ipRanges.Count == 0)
				return false;

			if(ipRangesCurrentIndex == -1)
				ipRangesCurrentIndex = 0;

			//get the IPRange we are currently browsing
			IPRangeEntry ipR = (IPRangeEntry)ipRanges[ipRangesCurrentIndex];
			
			//if we haven't start the browsing this range yet...
			if(currentIP_asLong == 0)
				currentIP_asLong = ipR.FromIP;
			else
				if((uint)IPAddress.NetworkToHostOrder((int)currentIP_asLong) < (uint)IPAddress.NetworkToHostOrder((int)ipR.ToIP)) //increment IP
				{
					// GetAddressBytes returns the octets in dotted order, so index 3 is the last
					// octet.
					IPAddress ip = new IPAddress(currentIP_asLong);

					//easier to change it to byteArray to be able to increment it...
					byte[] IP_bytes = ip.GetAddressBytes();

					//push the increment through the bytes array
					IP_bytes[3] += 1;
					if(IP_bytes[3] == 0)
					{
						IP_bytes[2] += 1;
						if(IP_bytes[2] == 0)
						{
							IP_bytes[1] += 1;
							if(IP_bytes[1] == 0)
								IP_bytes[0] += 1;
						}
					}
					IPAddress newIP = new IPAddress(IP_bytes);

					currentIP_asLong = (uint)newIP.Address;
				}
				else
					//still have more IP range to browse?
					if(ipRangesCurrentIndex < ipRanges.Count -1)					
					{
						ipRangesCurrentIndex++;
						currentIP_asLong = 0;
						// Starts the next range at its first address; each range adds one level of
						// recursion.
						return MoveNext();
					}
					else
					{
						// Terminal state: MoveNext keeps returning false until Reset.
						ipRangesCurrentIndex=-2;
						currentIP_asLong = 0;
						return false;
					}
			return true;
		}

		/// <summary>
		/// Reset this enumerator
		/// </summary>
		public void Reset()
		{
			ipRangesCurrentIndex = -1;
			currentIP_asLong = 0;
		}

		#endregion
	}
}
