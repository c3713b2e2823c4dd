using System;
using System.Runtime.Serialization;

namespace DataContractLibrary
{
	/// <summary>
	/// Provides the message as a data contract, that is send to the client.
	/// </summary>
	[DataContract]
	public sealed class CommunicationEventArgs : EventArgs
	{
		private CommunicationEventType _type;
		private string _communicationDescription;
		private string _message;

		/// <summary>
		/// Creates an instance of the class.
		/// </summary>
		/// <param name="type">The communication event type.</param>
		public CommunicationEventArgs(CommunicationEventType type)
		{
			// Description and message stay null with this constructor; clients then receive only
			// the event type.
			_type = type;
		}

		/// <summary>
		///  Creates an instance of the class.
		/// </summary>
		/// <param name="type">The communication event type.</param>
		/// <param name="communicationDescription">The communication description.</param>
		/// <param name="message">The message.</param>
		public CommunicationEventArgs(CommunicationEventType type, string communicationDescription, string message)
		{
			// The argument order here (description before message) differs from the field order,
			// so callers must pass them in this order.
			_type = type;
			_message = message;
			_communicationDescription = communicationDescription;
		}

		/// <summary>
		/// The event type.
		/// </summary>
		[DataMember]
		public CommunicationEventType CommunicationEventType
		{
			get { return _type; }
			set { _type = value; }
		}

		/// <summary>
		/// The event description.
		/// </summary>
		[DataMember]
		public string CommunicationDescription
		{
			get { return _communicationDescription; }
			set { _communicationDescription = value; }
		}

		/// <summary>
		/// The event message.
		/// </summary>
		[DataMember]
		public string Message
		{
			get { return _message; }
			set { _message = value; }
		}
	}
}
