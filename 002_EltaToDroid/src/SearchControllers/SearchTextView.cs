/*
 * An autocomplete box that debounces filtering. Each text change shows the spinner, cancels
 * pending web requests and posts a message to SearchHandler. After 200 ms the handler calls
 * HandleFilter, which runs the base filtering, and OnFilterComplete hides the spinner again.
 * Destroy releases the spinner and the handler so neither keeps the view.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using EltaTo.WebApi;
using Java.Lang;

namespace EltaTo.Droid.SearchControllers 
{
    [Preserve(AllMembers = true)]
    [Register("eltato.droid.searchcontrollers.SearchTextView")]
    public class SearchTextView : AutoCompleteTextView
    {
        public const int MESSAGE_TEXT_CHANGED = 100;

        #region Constructors
        public SearchTextView(Context context) : base(context)
        {
            _handler = new SearchHandler(this);
        }

        public SearchTextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            _handler = new SearchHandler(this);
        }

        /// <summary>
        /// This constructor leaves _handler null, so PerformFiltering schedules nothing for such an
        /// instance.
        /// </summary>
        public SearchTextView(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        #endregion

        public ProgressBar Spinner { get; set; } 
        
        private SearchHandler _handler;

        /// <summary>
        /// Even with 1 character, filter.
        /// </summary>
        public override bool EnoughToFilter() 
        {
            // Returning true also filters empty text, which lets the filter show saved searches
            // before anything is typed.
            return true;
        }

        public void HandleFilter(ICharSequence text, int keyCode)
        {
            base.PerformFiltering(text, keyCode);
        }

        protected override void PerformFiltering(ICharSequence text, int keyCode) 
        {
            if (Spinner != null) { Spinner.Visibility = ViewStates.Visible; } 
            // Cancel any pending tasks first
            Web.Cancel();

            if (_handler != null)
            {
                // The queued message is removed before the new one is posted, so only the last
                // change within 200 ms is filtered: typing abc quickly posts three times but
                // filters once, with abc.
                _handler?.RemoveMessages(MESSAGE_TEXT_CHANGED);
                _handler?.SendMessageDelayed(_handler?.ObtainMessage(MESSAGE_TEXT_CHANGED, text), 200);
            }
        }

        /// <summary>
        /// Once filter has finished, hide the loading spinner
        /// </summary>
        /// <param name="count">Count.</param>
        public override void OnFilterComplete(int count) 
        {
            base.OnFilterComplete(count);
            
            if (Spinner != null) { Spinner.Visibility = ViewStates.Invisible; }

        }

        public void Destroy()
        {
            Spinner?.Dispose();
            Spinner = null; 

            // Queued messages are removed before the handler is released, so none reach the view
            // afterwards.
            _handler?.RemoveCallbacksAndMessages(null);
            _handler?.Destroy();
            _handler?.Dispose();
            _handler = null;
        }
    }
}
