namespace TalroLia
{
	public enum DeviceTypes
	{
		Unknown = 0,
		Computer = 1,
		Printer = 2,
		Router = 3,
	}

	public enum SoftwareInstallationStatus
	{
		NotAvailable = int.MinValue,
		NotInstalled = 0,
		Installed = 1,
		ToBeDeployed = 2,
		DeploymentInProgress = 3,
		Error = 4,
	}

	public enum Owners
	{
		VectorManager,
		DiscoveryManager,
	}

	public enum Seekers
	{
		NetEnum,
		ActiveDirectory,
		DnsScanner,
		SNMP,
		SiteEnum,
		InfoSeeker,
		Deployer,
		AllSeekers
	}

	public enum JobState
	{
		Scheduled = 0,
		OnHold = 1,
		Running = 2,
		Reschedule = 3,
		Delete = 4
	}
}
