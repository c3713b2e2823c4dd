using System.Runtime.Serialization;
using Galsavio.Communication.Center.Utility.Log;

namespace DataContractLibrary {
	/// <summary>
	/// Values travel by member name, so renaming one breaks the data contract.
	/// </summary>
	[DataContract]
	public enum CommunicationEventType {
		[EnumMember]TerminalConnected,
		[EnumMember]TerminalDisconnected,
		[EnumMember]TerminalError
	}
}
