/*
 * Feeds a list of WebApplication tiles taken from Settings.Current to an adapter view, using one
 * layout for every row. GetView inflates list_tile only when no recycled view is given and caches
 * its widgets in a TileViewHolder on the Tag. It then sets the label, the new marker and the icon,
 * which it finds by drawable name. Refresh swaps in the settings list when that list has been
 * replaced, and notifies the view on the UI thread.
 */
using System.Collections.Generic;

namespace EltaTo.Droid.Models
{
    using Android.Content;
    using Android.Net;
    using AndroidX.Core.Content;
    using AndroidX.CustomTabs;
    using Java.IO;
    using System;
    using Xamarin.Essentials;
    using Activity = Android.App.Activity;
    using ActivityFlags = Android.Content.ActivityFlags;
    using Android.Views;
    using Android.Widget;

    public class TilesSource : BaseAdapter<WebApplication>
    {
        #region Private fields

        /// <summary>
        /// Activity whose LayoutInflater builds the rows and which posts change notices to the UI
        /// thread.
        /// </summary>
        private Activity _rootView;

        #endregion Private fields

        #region Public fields

        /// <summary>
        /// Holds the list instance from Settings.Current; Refresh compares against it by reference.
        /// </summary>
        public List<WebApplication> WebApplications = Settings.Current.WebApplications;

        #endregion Public fields

        #region Public constructors

        public TilesSource(Activity rootView)
        {
            _rootView = rootView;

            SetupAmazon();
        }

        #endregion Public constructors

        #region Public properties

        public override int Count
        {
            get
            {
                return WebApplications.Count;
            }
        }

        public override int ViewTypeCount
        {
            get
            {
                return 1;
            }
        }

        #endregion Public properties

        #region Public methods

        /// <summary>
        /// Only a new list instance in Settings.Current triggers a reload; items added to or
        /// removed from the same list are not detected here.
        /// </summary>
        public void Refresh()
        {
            if (WebApplications != Settings.Current.WebApplications)
            {
                WebApplications = Settings.Current.WebApplications;
                SetupAmazon();
                // The change notice is posted to the UI thread, where adapter views expect it.
                _rootView.RunOnUiThread(() => { NotifyDataSetChanged(); });
            }
        }

        void SetupAmazon()
        {
        }

        #endregion Public methods

        #region Public indexers

        public override WebApplication this[int position]
        {
            get
            {
                return WebApplications[position];
            }
        }

        #endregion Public indexers

        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Every tile has the one view type, 0.
        /// </summary>
        public override int GetItemViewType(int position)
        {
            return 0;
        }

        public override bool AreAllItemsEnabled()
        {
            return true;
        }

        public override bool IsEnabled(int position)
        {
            return true;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {

            TileViewHolder tileViewHolder;

            if (convertView == null)
            {
                convertView = _rootView.LayoutInflater.Inflate(Resource.Layout.list_tile, parent, false);
                var tileDescription = convertView.FindViewById<TextView>(Resource.Id.TileDescription);
                var tileImageView = convertView.FindViewById<ImageView>(Resource.Id.TileImage);
                var tileNewIcon = convertView.FindViewById<ImageView>(Resource.Id.TileNewIcon);

                tileViewHolder = new TileViewHolder
                {
                    TileDescription = tileDescription,
                    TileImage = tileImageView,
                    TileNewIcon = tileNewIcon
                };

                convertView.Tag = tileViewHolder;
            }
            else
            {
                tileViewHolder = (TileViewHolder)convertView.Tag;
            }

            var item = (WebApplications[position]);

            // Line breaks stored as CRLF become Environment.NewLine, so a label such as
            // Mail\r\nBox shows on two lines.
            tileViewHolder.TileDescription.Text = item.Label.Replace("\r\n", Environment.NewLine);

            ImageView tileImage = tileViewHolder.TileImage;

            // Invisible rather than Gone, so the marker's space is kept and tiles line up whether
            // or not they are new.
            tileViewHolder.TileNewIcon.Visibility = item.IsNew ? ViewStates.Visible : ViewStates.Invisible;

            // Looks up a drawable by the name in SubIcon; Android returns 0 when no drawable has
            // that name.
            int resID = Helpers.Resource.GetImageId(parent.Context, item.SubIcon);

            tileImage.SetImageResource(resID);

            return convertView;
        }

    }
}
