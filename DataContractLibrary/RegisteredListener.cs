/*
 * Holds a listener name and action that serialize through both data contract and XML serializers;
 * only setting Action raises a property-changed notification.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Xml;
using System.ComponentModel;
using System.Collections.Concurrent;

namespace DataContractLibrary {
	[Serializable, DataContract]
	public class RegisteredListener : INotifyPropertyChanged {

		private string _action;

		[XmlElement(Order = 0, ElementName = "ListenerName"), DataMember]
		public string ListenerName { get; set; }

		[XmlElement(Order = 1, ElementName = "Action"), DataMember]
		public string Action {
			get { return _action; }
			set {
				_action = value;
				// Fires on every assignment, even an unchanged value; skipped without subscribers.
				if(PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("Action"));
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}

}
