/*
 * JSON contract for the update data the player returns from its local endpoint; each property maps
 * to a short lowercase key such as env or arch.
 */
using System.Runtime.Serialization;

namespace CortexUpdate
{
	[DataContract]
	public class UpdatePlayerData
	{
		public UpdatePlayerData() { }

		[DataMember(Name = "file")]
		public string File { get; set; }
		[DataMember(Name = "checksum")]
		public string Checksum { get; set; }
		[DataMember(Name = "version")]
		public string Version { get; set; }
		[DataMember(Name = "env")]
		public string Environment { get; set; }
		[DataMember(Name = "arch")]
		public string Arch { get; set; }
	}
}
