/*
 * Carries the delayed text-changed messages that SearchTextView posts back to it on the handler's
 * thread, where HandleFilter runs the real filtering; Destroy drops the view so later messages are
 * ignored.
 */
using Android.OS;
using Java.Lang;

namespace EltaTo.Droid.SearchControllers
{
    public class SearchHandler : Handler
    {
        private SearchTextView _autocompleteTextView;

        public SearchHandler(SearchTextView autocompleteTextView)
        {
            _autocompleteTextView = autocompleteTextView;
        }

        //Handler events that were sent. Filering, etc
        public override void HandleMessage(Message msg)
        {
            if (msg.What == SearchTextView.MESSAGE_TEXT_CHANGED)
            {
                _autocompleteTextView?.HandleFilter((ICharSequence)msg.Obj, msg.Arg1);
            }
        }

        public void Destroy()
        {
            _autocompleteTextView = null;
        }
    }
}
