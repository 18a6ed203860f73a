using Android.Webkit;

namespace EltaTo.Droid.WebControllers
{
    /// <summary>
    /// Passes the page's load progress to the web screen's progress bar.
    /// </summary>
    public class GalmerexWebChromeClient : WebChromeClient
    {
        private WebActivity _activity;

        public GalmerexWebChromeClient(WebActivity activity)
        {
            _activity = activity;
        }

        public override void OnProgressChanged(WebView view, int newProgress)
        {
            base.OnProgressChanged(view, newProgress);
            _activity?.SetWebProgress(newProgress);
        }

        public void Destroy()
        {
            _activity = null;
        }
    }
}
