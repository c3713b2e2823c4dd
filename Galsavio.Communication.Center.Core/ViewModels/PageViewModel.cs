/*
 * Base view model for pages that tracks whether a page is current. It raises change notification
 * only when the flag really changes, reusing one cached event-args object.
 */
using System;
using Galsavio.Communication.Center.Core.PropertyObserver;

namespace Galsavio.Communication.Center.Core.ViewModels
{
    [Serializable]
    public class PageViewModel : ViewModelBase
    {
        private bool _isCurrentPage;

        public bool IsCurrentPage
        {
            get { return _isCurrentPage; }
            set
            {
                if (value == _isCurrentPage) return;

                _isCurrentPage = value;
                NotifyPropertyChanged(IsCurrentPageChangeArgs);
            }
        }

        /// <summary>
        /// Built once from the property expression and shared by every instance, so no new args are
        /// allocated on each change.
        /// </summary>
        static readonly System.ComponentModel.PropertyChangedEventArgs IsCurrentPageChangeArgs = ObservableHelper.CreateArgs<PageViewModel>(x => x.IsCurrentPage);
    }
}
