namespace Galsavio.Communication.Center.Core.Process
{
    #region Using Directives

    using System.Runtime.Serialization;

    #endregion

    /// <summary>
    ///   Class defining what the process listener should do after comparing a process.
    /// </summary>
    [DataContract]
    public sealed class ProcessListenerAction
    {
        #region Properties

        /// <summary>
        /// Holds the name of the process to search for.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Holds the arguments that the process should be started with.
        /// </summary>
        [DataMember]
        public string Arguments { get; set; }

        /// <summary>
        /// Holds the timeout value.
        /// </summary>
        [DataMember]
        public int Timeout { get; set; }

        #endregion Properties
    }
}
