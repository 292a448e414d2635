/*
 * Defines the enumerations for device types, software installation and job states, job owners,
 * seekers, computer status and a numeric true/false.
 */
namespace TalroLia
{
	public enum DeviceTypes
	{
		Unknown = 0,
		Computer = 1,
		Printer = 2,
		Router = 3,
		NetworkDevice = 4,
		Client = 5,
		VECTOR_ANALYZER = 6,
		VECTOR_ANALYZER_NDB = 7,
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

	/// <summary>
	/// These members have no explicit values, and LoadJobs matches them by their ToString name, so
	/// renaming a member changes which jobs load.
	/// </summary>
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

	public enum ComputerStatus
	{
		Not_Managed = 0,
		Managed = 1,
		Not_Retrievable = 5,
		EndOfLife = 6,
	}

	public enum GeneralBool
	{
		False = 0,
		True = 1,
	}
}
