/*
 * Wraps the print adapter that a WebView creates for its own content and passes each print
 * lifecycle call to it unchanged. Only OnFinish adds behavior: it raises the completion handler
 * given at construction, once, and drops the WebView reference.
 */
using Android.OS;
using Android.Print;
using Android.Webkit;

namespace EltaTo.Droid.Models
{
    /// <summary>
    /// This print adapter, which handles when the WebView is finished printing, returns back control to the
    /// parent class. This is needed to prevent multiple adapters attempting to print.
    /// </summary>
    public class GalmerexPrintDocumentAdapter : PrintDocumentAdapter
    {
        public delegate void CompletionEventHandler();
        public event CompletionEventHandler PrintFinished;

        private PrintDocumentAdapter _mWrappedInstance;
        private WebView _webview;

        public GalmerexPrintDocumentAdapter(WebView webview, CompletionEventHandler printFinished)
        {
            _webview = webview;
            PrintFinished = printFinished;
            // The WebView's title becomes the print job's document name. With a null WebView no
            // wrapped adapter exists, and every forwarded call does nothing.
            _mWrappedInstance = _webview?.CreatePrintDocumentAdapter(_webview.Title);
        }

        public override void OnStart()
        {
            _mWrappedInstance?.OnStart();
        }

        public override void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras)
        {
            _mWrappedInstance?.OnLayout(oldAttributes, newAttributes, cancellationSignal, callback, extras);
        }

        public override void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback)
        {
            _mWrappedInstance?.OnWrite(pages, destination, cancellationSignal, callback);
        }

        public override void OnFinish()
        {
            _mWrappedInstance?.OnFinish();
            if (PrintFinished != null)
            {
                PrintFinished();
                // Clearing the handler makes a second OnFinish skip the notification, so
                // completion is reported at most once.
                PrintFinished = null;
            }
            _webview = null;
        }
    }
}
