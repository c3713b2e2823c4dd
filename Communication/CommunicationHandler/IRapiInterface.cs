namespace Communication.CommunicationHandler
{
    /// <summary>
    /// Callbacks for a cable-docked (RAPI) terminal, the non-wireless path. The transfer callback
    /// takes the OpenNETCF event arguments, not the server's own BytesTransferedEventArgs of the
    /// same name.
    /// </summary>
    public interface IRapiInterface
    {
        /// <summary>
        /// Will be called when a RAPI connection is established
        /// </summary>
        void OnRAPIConnected();


        /// <summary>
        /// Will be called when the RAPI connection is idle
        /// </summary>
        void OnRAPIActive();


        /// <summary>
        /// called when a RAPI Answer is keeping the connection alive
        /// </summary>
        void OnRAPIAnswer();


        /// <summary>
        /// Will be called when the RAPI connection has been closed
        /// </summary>
        void OnRAPIDisconnected();
        

        /// <summary>
        /// will be called when a RAPI file/buffer transfer reveived
        /// some date
        /// </summary>
        /// <param name="sender">the sender of this event</param>
        /// <param name="e">event arguments</param>
        void OnRAPIBytesTransfered(object sender, OpenNETCF.Desktop.Communication.BytesTransferedEventArgs e);
    }
}
