/*
 * A scripted IOpenFileService for tests. A test enqueues Func<bool?> callbacks in
 * ShowDialogResponders, and each ShowDialog call dequeues the next one, runs it and returns its
 * value. A callback can set FileName or the other properties on this instance before it returns.
 * The properties are plain storage that starts empty, except Title, which ignores writes.
 */
namespace Galsavio.Communication.Center.Core.Services.Default_Implementations.Test
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Windows;
    using Galsavio.Communication.Center.Core.ServiceInterfaces;

    #endregion

    /// <summary>
    /// Provides a test implementation of <see cref="IOpenFileService"/>.
    /// </summary>
    public class TestOpenFileService : IOpenFileService
    {
        #region Fields

        /// <summary>
        /// Callbacks are used in FIFO order, one per ShowDialog call.
        /// </summary>
        public Queue<Func<bool?>> ShowDialogResponders { get; set; }

        #endregion Fields

        #region Constructor

        public TestOpenFileService()
        {
            ShowDialogResponders = new Queue<Func<bool?>>();
        }

        #endregion Constructor

        #region IOpenFileDialogService Members

        #region Fields

        private string fileName = string.Empty;
        private string filter = string.Empty;
        private string initialDirectory = string.Empty;

        #endregion Fields

        #region Properties

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        public string Filter
        {
            get { return filter; }
            set { filter = value; }
        }

        public string InitialDirectory
        {
            get { return initialDirectory; }
            set { initialDirectory = value; }
        }

        /// <summary>
        /// The owner is ignored; when the queue is empty an ApplicationException is thrown, so a
        /// test must enqueue one callback for each call it expects.
        /// </summary>
        public bool? ShowDialog(Window owner)
        {
            if (ShowDialogResponders.Count == 0)
            {
                throw new ApplicationException("TestOpenFileService ShowDialog method expects a Func<bool?> callback \r\ndelegate to be enqueued for each ShowDialog call");
            }

            Func<bool?> showDialogCallback = ShowDialogResponders.Dequeue();
            return showDialogCallback();
        }

        #endregion Properties

        /// <summary>
        /// Discards any assignment and always reads back null.
        /// </summary>
        public string Title
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        #endregion IOpenFileDialogService Members
    }
}
