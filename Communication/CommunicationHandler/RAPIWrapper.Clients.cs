namespace Communication.CommunicationHandler
{
    /// <summary>
    /// One client at a time receives the device's events: registering a client replaces the one before.
    /// </summary>
    public sealed partial class RAPIWrapper
    {
        public void RegiterClient<T>(T client) where T : IRapiInterface
        {
            if (_currentClient != null)
            {
                UnRegiterClient(_currentClient);
            }
            _currentClient = client;
            RemoteAPI.ActiveSync.Answer += client.OnRAPIAnswer;
            RemoteAPI.ActiveSync.Active += client.OnRAPIActive;
            RemoteAPI.ActiveSync.Disconnect += client.OnRAPIDisconnected;
            RemoteAPI.RAPIConnected += client.OnRAPIConnected;
            RemoteAPI.BytesTransfered += client.OnRAPIBytesTransfered;
        }

        public void UnRegiterClient<T>(T client) where T : IRapiInterface
        {
            RemoteAPI.ActiveSync.Answer -= client.OnRAPIAnswer;
            RemoteAPI.ActiveSync.Active -= client.OnRAPIActive;
            RemoteAPI.ActiveSync.Disconnect -= client.OnRAPIDisconnected;
            RemoteAPI.RAPIConnected -= client.OnRAPIConnected;
            RemoteAPI.BytesTransfered -= client.OnRAPIBytesTransfered;
            if (ReferenceEquals(_currentClient, client))
            {
                _currentClient = null;
            }
        }
    }
}
