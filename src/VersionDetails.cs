/*
 * Describes a JSON document whose "data" object carries a version string and two checksum strings,
 * bound by the DataContract member names.
 */
using System.Runtime.Serialization;

namespace CortexUpdate
{
	[DataContract]
	public class VersionDetails
	{
		[DataMember(Name = "data")]
		public VersionData Data { get; set; }
	}

	[DataContract]
	public class VersionData
	{
		[DataMember(Name = "version")]
		public string Version { get; set; }
		[DataMember(Name = "checksum")]
		public string Checksum { get; set; }
		[DataMember(Name = "checksum64")]
		public string Checksum64 { get; set; }
	}
}
