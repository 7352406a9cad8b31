/*
 * A settable record of one datacenter: its name, region, addresses, selection flag and two timing
 * figures.
 */
using System.Net;

namespace Eft.Launcher.Services.BackendService
{
	public class DatacenterDto
	{
		public string Name { get; set; }
		public string Region { get; set; }
		public IPAddress[] IpAddresses { get; set; }
		public bool IsSelected { get; set; }
		public int AvgWaitTime { get; set; }
		public int MaxPingTime { get; set; }
	}
}
