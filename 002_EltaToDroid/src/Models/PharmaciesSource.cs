/*
 * Backs a list of pharmacy search results with a status row fixed at position 0, so the result at
 * list position n comes from index n-1 of the results list. Results are replaced as a whole
 * through the Results setter, which also refreshes the list on the activity's UI thread. Each
 * result row has phone and directions labels. Their clicks read the row position stored in their
 * tags and launch a dialer or maps intent through the owning activity. Destroy drops the list and
 * the activity reference, after which clicks return early.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Net;
using Android.Views;
using Android.Widget;
using EltaTo.Models;

namespace EltaTo.Droid.Models
{
    public class PharmaciesSource : BaseAdapter<PharmacySearchResult>
    {
        private const int TYPE_HEADER = 0;
        private const int TYPE_RESULT = 1;

        /// <summary>
        /// Null when created through the JNI constructor or after Destroy; the click handlers check
        /// it before starting any activity.
        /// </summary>
        private DiscountCardActivity _discountCardActivity;
        private List<PharmacySearchResult> _results;

        public PharmaciesSource(DiscountCardActivity discountCardActivity)
        {
            _discountCardActivity = discountCardActivity;
            _results = new List<PharmacySearchResult>();
        }

        public PharmaciesSource(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
            _discountCardActivity = null;
            _results = new List<PharmacySearchResult>();
        }

        /// <summary>
        /// One more than the result count to make room for the status header, so an empty result
        /// list still yields one row: the header.
        /// </summary>
        public override int Count => (_results.Count + 1);

        public override int ViewTypeCount => 2;

        /// <summary>
        /// The list is replaced and the view refreshed together on the UI thread, so it may be set
        /// from a background thread while the activity is attached.
        /// </summary>
        public List<PharmacySearchResult> Results
        {
            set
            {
                _discountCardActivity.RunOnUiThread(() =>
                {
                    _results = value;
                    NotifyDataSetChanged();
                });
            }
        }

        public String Status { set; get; }
        
        /// <summary>
        /// Shifts by one because position 0 is the header: position 1 maps to _results[0], and with
        /// 3 results position 3 maps to _results[2].
        /// </summary>
        public override PharmacySearchResult this[int position] => (_results != null && _results.Count >= position) ? _results[position - 1] : null;
        
        public override long GetItemId(int position) => position;

        public override int GetItemViewType(int position) => (position == 0) ? TYPE_HEADER : TYPE_RESULT;

        public override bool AreAllItemsEnabled() => true;

        public override bool IsEnabled(int position) => true;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var type = GetItemViewType(position);
            var view = convertView;

            // Listeners are attached only when a row is inflated, not on each bind. Recycled rows
            // keep their listeners, which is why the current position is written into the tags on
            // every bind below.
            if (view == null)
            {
                TextView description;
                var inflater = LayoutInflater.From(parent.Context);
                if (type == TYPE_HEADER)
                {
                    view = inflater.Inflate(Resource.Layout.CellPharmacyStatus, parent, false);
                    description = view.FindViewById<TextView>(Resource.Id.label);

                    view.Tag = new SearchViewHolder
                    {
                        Description = description
                    };
                }
                else
                {
                    view = inflater.Inflate(Resource.Layout.CellPharmacyResult, parent, false);

                    var name = view.FindViewById<TextView>(Resource.Id.name);
                    var address = view.FindViewById<TextView>(Resource.Id.address);
                    var distance = view.FindViewById<TextView>(Resource.Id.distance);
                    var phone = view.FindViewById<TextView>(Resource.Id.phone);
                    var direction = view.FindViewById<TextView>(Resource.Id.direction);

                    view.Tag = new PharmacyViewHolder
                    {
                        Name = name,
                        Address = address,
                        Distance = distance,
                        Phone = phone,
                        Direction = direction
                    };

                    // Assign listeners
                    phone.Click += Phone_Click;
                    direction.Click += Direction_Click;
                }
            }

            if (type == TYPE_HEADER)
            {
                var holder = (SearchViewHolder)view.Tag;
                holder.Description.Text = this.Status;
            }
            else
            {
                var result = this[position];
                var holder = (PharmacyViewHolder)view.Tag;
                holder.Name.Text = result.Name;
                holder.Address.Text = result.Address;
                // The custom format drops trailing zeros and appends a literal unit: 2.5 shows as
                // "2.5 mi." and 3.0 as "3 mi.".
                holder.Distance.Text = result.DistanceInMiles.ToString("0.## 'mi.'");
                holder.Phone.Text = $"Ph: {result.Phone}";
                // The tag key is the view's own resource id, and Phone_Click reads it back with
                // the same key to find which result was tapped.
                holder.Phone.SetTag(Resource.Id.phone, position);
                holder.Direction.SetTag(Resource.Id.direction, position);
            }
            return view;
        }

        private void Phone_Click(object sender, EventArgs e)
        {
            if (_discountCardActivity == null)
            {
                return;
            }

            var position = (int)((TextView)sender).GetTag(Resource.Id.phone);
            var result = this[position];

            // Spaces are removed so the tel: URI carries an unbroken number. ActionDial opens the
            // dialer with the number filled in rather than placing the call.
            var uri = Android.Net.Uri.Parse("tel:" + result.Phone.Replace(" ", ""));
            Intent intent = new Intent(Intent.ActionDial, uri);
            _discountCardActivity.StartActivity(intent);
        }

        private void Direction_Click(object sender, EventArgs e)
        {
            if (_discountCardActivity == null)
            {
                return;
            }

            var position = (int)((TextView)sender).GetTag(Resource.Id.direction);
            var result = this[position];

            var uri = Android.Net.Uri.Parse(result.GoogleGeoLink);
            var intent = new Intent(Intent.ActionView, uri);
            // Restricting the intent to the Google Maps package sends the geo link there instead
            // of offering a chooser.
            intent.SetPackage("com.google.android.apps.maps");
            _discountCardActivity.StartActivity(intent);
        }

        public void Destroy()
        {
            _results = null;
            _discountCardActivity = null;
        }
    }

    public class PharmacyViewHolder : Java.Lang.Object
    {
        public TextView Name { set; get; }

        public TextView Address { set; get; }

        public TextView Distance { set; get; }

        public TextView Phone { set; get; }
        
        public TextView Direction { set; get; }
    }
}
