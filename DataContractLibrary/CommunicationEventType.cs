/*
 * Three communication event kinds, each serialized as a data contract enum member.
 */
using System.Runtime.Serialization;

namespace DataContractLibrary {
	[DataContract]
	public enum CommunicationEventType {
		[EnumMember]TerminalConnected,
		[EnumMember]TerminalDisconnected,
		[EnumMember]TerminalError
	}
}
