/*
 * A WebView that keeps per-page state set from JavaScript: a description, a share URL, and a flag
 * that is set once page media has been cached. It records each JavaScript interface it adds, so
 * that Destroy can remove them and release the bridge objects before the native view is destroyed.
 */
using Android.Content;
using Android.Runtime;
using Android.Webkit;
using EltaTo.Extensions;
using System;
using System.Collections.Generic;

namespace EltaTo.Droid.WebControllers
{
    public class GalmerexWebView : WebView
    {
        public GalmerexWebView(Context context) : base(context)
        {
        }

        public GalmerexWebView(IntPtr javaReference, JniHandleOwnership transfer) :  base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Set to true by JsInterface.SetMednotesManifest before it starts writing cached media.
        /// </summary>
        public bool HasSavedManifest = false;
        public string PageDescription { get; set; }

        string _shareUrl = "";
        public string ShareUrl
        {
            get
            {
                // Falls back to the current Url, or to an empty string, until JavaScript supplies
                // a share URL.
                return _shareUrl.IsEmpty() ? Url ?? "" : _shareUrl;
            }
            set
            {
                _shareUrl = value;
            }
        }
        List<string> _jsInterfaceNames = new List<string>();
        List<Java.Lang.Object> _jsInterfaces = new List<Java.Lang.Object>();
        /// <summary>
        /// Name and object are recorded only after the base call succeeds; if registration throws,
        /// the exception is swallowed and nothing is recorded.
        /// </summary>
        public override void AddJavascriptInterface(Java.Lang.Object @object, string name)
        {
            try
            {
                base.AddJavascriptInterface(@object, name);
                _jsInterfaceNames.Add(name);
                _jsInterfaces.Add(@object);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Destroy the webview and dispose of its javascript interfaces
        /// </summary>
        public override void Destroy()
        {
            foreach (var name in _jsInterfaceNames)
            {
                RemoveJavascriptInterface(name);
            }
            foreach (var dispose in _jsInterfaces)
            {
                // The check is an exact type match: JsInterface objects are destroyed so they drop
                // their view and context, and any other object is only disposed.
                if (dispose.GetType() == typeof(JsInterface))
                {
                    ((JsInterface)dispose).Destroy();
                }
                else
                {
                    dispose?.Dispose();
                }
            }
            base.Destroy();
        }
    }
}
