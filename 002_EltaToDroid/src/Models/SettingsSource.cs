/*
 * Backs a settings list by flattening four groups of ApplicationSetting rows into AllSettings,
 * each group led by a HeaderPlaceholderSetting row, and mapping each row to one of five layouts.
 * GetView inflates a layout only when no recycled view is passed. It keeps the widgets in a
 * SettingViewHolder on the view's Tag, then fills in the row's text or switch state. A switch
 * toggle comes back through SettingSwitch_CheckedChange, which finds the row by the position
 * stored on the switch and writes the new value to Settings.Current. For the PIN row it instead
 * opens a confirm dialog or LockActivity on the owning activity. Destroy unhooks and disposes the
 * switches it created and drops its references, after which toggles are ignored.
 */
using Android.Content;
using Android.Net;
using Android.Views;
using Android.Widget;
using AndroidX.CustomTabs;
using EltaTo.Droid.Helpers;
using Xamarin.Essentials;

namespace EltaTo.Droid.Models
{
    using Android.OS;
    using Android.Text.Method;
    using AndroidX.AppCompat.Widget;
    using Java.IO;
    using System;
    using System.Collections.Generic;
    using static Settings;

    public class SettingsSource : BaseAdapter<ApplicationSetting>
    {
        #region Private fields

        /// <summary>
        /// These three are the same List instances held by Settings.Current, read once when the
        /// adapter is built; unlike the profile rows, their items are added without CreateCopy.
        /// </summary>
        private List<ApplicationSetting> _feedBacksettings = Settings.Current.FeedBacksettings;
        private List<ApplicationSetting> _aboutSettings = Settings.Current.AboutSettings;
        private List<ApplicationSetting> _upgradeSettings = Settings.Current.Upgradesettings;
        /// <summary>
        /// Filled by ResetSettings with CreateCopy copies of Settings.Current.ProfileSettings, so
        /// changing these rows does not change the stored items.
        /// </summary>
        private List<ApplicationSetting> _profileSettings;
        /// <summary>
        /// Cache behind the PinSetting property; null until it is first read or set.
        /// </summary>
        private SwitchSetting _pinSetting;

        /// <summary>
        /// Row view-type ids returned by GetItemViewType; ListView needs them to run from 0 to
        /// ViewTypeCount - 1, so these five values match the count of 5.
        /// </summary>
        const int TYPE_SECTION_HEADER_BASIC = 0;
        const int TYPE_SECTION_HEADER = 1;
        const int TYPE_SECTION_LINK = 2;
        const int TYPE_SECTION_SWITCH = 3;
        const int TYPE_SECTION_TEXT = 4;

        /// <summary>
        /// Owning activity used for dialogs and for starting LockActivity. It is null when the
        /// adapter is built from a Java handle or after Destroy, and then the switch handler does
        /// nothing.
        /// </summary>
        GalmerexActivity _settingsActivity;

        #endregion Private fields
        public List<ApplicationSetting> FeedBacksettings
        {
            get { return _feedBacksettings; }
        }
        public List<ApplicationSetting> AboutSettings
        {
            get { return _aboutSettings; }
        }

        public List<ApplicationSetting> ProfileSettings
        {
            get { return _profileSettings; }
        }

        /// <summary>
        /// Builds the row list at once, so Count and the indexer are ready before the list view
        /// asks for rows.
        /// </summary>
        public SettingsSource(GalmerexActivity settingsActivity)
        {
            _settingsActivity = settingsActivity;

            ResetSettings();
        }

        /// <summary>
        /// Constructor the Android runtime uses to wrap an existing Java peer; it leaves an empty
        /// row list and no activity, so the adapter shows nothing and ignores switch changes.
        /// </summary>
        public SettingsSource(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
            _settingsActivity = null;

            AllSettings = new List<ApplicationSetting>();
        }

        /// <summary>
        /// Rebuilds AllSettings in a fixed order: Basic header, profile copies, then the Upgrade,
        /// Feedback and About headers, each followed by its rows. For example, with 3 profile rows
        /// the Upgrade header lands at index 4. Each header's text is its section enum name
        /// upper-cased, such as BASIC.
        /// </summary>
        void ResetSettings()
        {
            _profileSettings = new List<ApplicationSetting>();

            Settings.Current.ProfileSettings.ForEach(item => { _profileSettings.Add(item.CreateCopy()); });

            AllSettings = new List<ApplicationSetting>();

            AllSettings.Add(new HeaderPlaceholderSetting() { Description = SettingsSectionType.Basic.ToString().ToUpper(), SectionType = SettingsSectionType.Basic });
            AllSettings.AddRange(_profileSettings);

            AllSettings.Add(new HeaderPlaceholderSetting() { Description = SettingsSectionType.Upgrade.ToString().ToUpper(), SectionType = SettingsSectionType.Upgrade });
            AllSettings.AddRange(_upgradeSettings);

            AllSettings.Add(new HeaderPlaceholderSetting() { Description = SettingsSectionType.Feedback.ToString().ToUpper(), SectionType = SettingsSectionType.Feedback });
            AllSettings.AddRange(_feedBacksettings);

            AllSettings.Add(new HeaderPlaceholderSetting() { Description = SettingsSectionType.About.ToString().ToUpper(), SectionType = SettingsSectionType.About});
            AllSettings.AddRange(_aboutSettings);

        }

        public List<ApplicationSetting> AllSettings { get; set; }

        public override int Count
        {
            get
            {
                return AllSettings.Count;
            }
        }

        /// <summary>
        /// Must cover every value GetItemViewType can return, 0 through 4.
        /// </summary>
        public override int ViewTypeCount
        {
            get
            {
                return 5;
            }
        }

        public override ApplicationSetting this[int position]
        {
            get
            {
                return AllSettings[position];
            }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Finds the first row whose PropertyType is PinProtected and caches it. The as-cast gives
        /// null when that row is not a SwitchSetting or when there is no such row, and a null
        /// result is searched for again on the next read.
        /// </summary>
        public SwitchSetting PinSetting
        {
            get
            {
                if (_pinSetting == null)
                {
                    _pinSetting = AllSettings.Find(item => { return item.PropertyType == SettingProperty.PinProtected; }) as SwitchSetting;
                }

                return _pinSetting;
            }
            set
            {
                _pinSetting = value;
            }
        }


        /// <summary>
        /// Chooses the layout by exact runtime type, so a subclass of LinkSetting, SwitchSetting or
        /// TextSetting falls through to the header cases. Any other row gets a header layout:
        /// position 0, the Basic header, gets TYPE_SECTION_HEADER_BASIC, and later headers get
        /// TYPE_SECTION_HEADER.
        /// </summary>
        public override int GetItemViewType(int position)
        {
            var ret = this[position].GetType();

            if (ret == typeof(LinkSetting))
            {
                return TYPE_SECTION_LINK;
            }
            else if (ret == typeof(SwitchSetting))
            {
                return TYPE_SECTION_SWITCH;
            }
            else if (ret == typeof(TextSetting))
            {
                return TYPE_SECTION_TEXT;
            }

            if (position == 0)
            {
                return TYPE_SECTION_HEADER_BASIC;
            }

            return TYPE_SECTION_HEADER;
        }

        /// <summary>
        /// Returning false makes the list view ask IsEnabled for each row, which is how the header
        /// rows become non-clickable.
        /// </summary>
        public override bool AreAllItemsEnabled()
        {
            return false;
        }

        public override bool IsEnabled(int position)
        {
            return this[position].GetType() != typeof(HeaderPlaceholderSetting);
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = convertView;

            ApplicationSetting item = this[position];

            int type = GetItemViewType(position);

            // A recycled convertView already carries the holder for this view type, because the
            // list view only reuses views of the type GetItemViewType reports.
            if (view == null) // no view to re-use, create new
            {
                var inflater = LayoutInflater.From(parent.Context);

                SettingViewHolder holder;

                switch (type)
                {
                    case TYPE_SECTION_LINK:

                        view = inflater.Inflate(Resource.Layout.section_link, parent, false);

                        TextView titleLink = view.FindViewById<TextView>(Resource.Id.title);

                        holder = new SettingViewHolder
                        {
                            Title = titleLink
                        };

                        view.Tag = holder;

                        break;

                    case TYPE_SECTION_SWITCH:

                        view = inflater.Inflate(Resource.Layout.section_switch, parent, false);

                        TextView titleSwitch = view.FindViewById<TextView>(Resource.Id.title);
                        SwitchCompat settingSwitch = view.FindViewById<SwitchCompat>(Resource.Id.closeActivitySwitch);
                        // Subscribed once at inflation; the bind step below unhooks and re-hooks
                        // it around its own Checked update.
                        settingSwitch.CheckedChange += SettingSwitch_CheckedChange;

                        // Kept so Destroy can unhook and dispose every switch this adapter
                        // inflated.
                        _switches.Add(settingSwitch);

                        holder = new SettingViewHolder
                        {
                            Title = titleSwitch,
                            SettingSwitch = settingSwitch
                        };

                        view.Tag = holder;

                        break;


                    case TYPE_SECTION_TEXT:

                        view = inflater.Inflate(Resource.Layout.section_text, parent, false);

                        TextView titleText = view.FindViewById<TextView>(Resource.Id.title);
                        TextView valueText = view.FindViewById<TextView>(Resource.Id.Value);

                        holder = new SettingViewHolder
                        {
                            Title = titleText,
                            Value = valueText
                        };

                        view.Tag = holder;

                        break;

                    case TYPE_SECTION_HEADER:

                        view = inflater.Inflate(Resource.Layout.section_header, parent, false);

                        TextView titleHeader = view.FindViewById<TextView>(Resource.Id.header);

                        holder = new SettingViewHolder
                        {
                            Title = titleHeader
                        };

                        view.Tag = holder;

                        break;

                    // Reached for TYPE_SECTION_HEADER_BASIC, the header at position 0.
                    default:

                        view = inflater.Inflate(Resource.Layout.section_header_basic, parent, false);

                        TextView titleHeaderBasic = view.FindViewById<TextView>(Resource.Id.header);

                        holder = new SettingViewHolder
                        {
                            Title = titleHeaderBasic
                        };

                        view.Tag = holder;

                        break;
                }
            }

            SettingViewHolder h = (SettingViewHolder)view.Tag;
            h.Title.Text = item.Description;

            switch (type)
            {
                case TYPE_SECTION_SWITCH:

                    // The row position travels on the switch so the handler can find its setting.
                    // It is set again on each bind because a recycled switch may now show another
                    // row.
                    h.SettingSwitch.SetTag(Resource.Id.closeActivitySwitch, position);
                    // The handler is detached while Checked is set from the stored value. Filling
                    // in a row therefore does not count as a user toggle and does not write back
                    // to Settings.Current.
                    h.SettingSwitch.CheckedChange -= SettingSwitch_CheckedChange;
                    h.SettingSwitch.Checked = ((SwitchSetting)item).Value;
                    h.SettingSwitch.CheckedChange += SettingSwitch_CheckedChange;

                    break;

                case TYPE_SECTION_TEXT:

                    h.Value.Text = ((TextSetting)item).Value;

                    break;
            }

            return view;
        }

        /// <summary>
        /// Handles a user toggle by updating the row's SwitchSetting and then applying the change
        /// by PropertyType. It is async because clearing saved searches is awaited.
        /// </summary>
        private async void SettingSwitch_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (_settingsActivity == null)
            {
                return;
            }

            var switchButton = (SwitchCompat)sender;

            // Position stored by GetView while binding this switch.
            var position = (int)switchButton.GetTag(Resource.Id.closeActivitySwitch);

            if (this[position].GetType() == typeof(SwitchSetting))
            {
                var item = (SwitchSetting)this[position];

                // The row value is set before any branch runs, so in the PIN case it already holds
                // the new state when the dialog or LockActivity opens.
                item.Value = e.IsChecked;

                switch (item.PropertyType)
                {
                    case SettingProperty.IsProfessional:

                        Settings.Current.IsProfessional = e.IsChecked;

                        break;

                    case SettingProperty.AutomaticLogin:

                        Settings.Current.IsAutoLogin = e.IsChecked;

                        break;

                    case SettingProperty.ScreenSecured:

                        Settings.Current.IsScreenSecured = e.IsChecked;

                        break;

                    case SettingProperty.PinProtected:

                        // Stored in PinSetting so this row can be read back through that property.
                        PinSetting = item;

                        // A PIN is already set, so turning protection off first asks for
                        // confirmation; Settings.Current.IsPinProtected is not changed here.
                        if (Settings.Current.IsPinProtected)
                        {
                            using var alert = new AndroidX.AppCompat.App.AlertDialog.Builder(_settingsActivity);

                            alert.SetTitle(_settingsActivity.GetString(Resource.String.DisableLockConfirm));

                            alert.SetCancelable(false);

                            alert.SetMessage(_settingsActivity.GetString(Resource.String.DisableLockConfirmMessage));

                            // Cancel restores the previous value on both the row and the switch.
                            // The handler is detached so the revert does not run this method
                            // again.
                            alert.SetNegativeButton(_settingsActivity.GetString(Resource.String.cancel), delegate (object senderAlert, DialogClickEventArgs args)
                            {
                                item.Value = !item.Value;

                                switchButton.CheckedChange -= SettingSwitch_CheckedChange;
                                switchButton.Checked = item.Value;
                                switchButton.CheckedChange += SettingSwitch_CheckedChange;
                            });

                            // Confirm opens LockActivity to check the current PIN, not in edit
                            // mode and with cancel allowed. The result goes back to the activity
                            // under the Lock request code.
                            alert.SetPositiveButton(_settingsActivity.GetString(Resource.String.settings), delegate (object senderAlert, DialogClickEventArgs args)
                            {
                                var intent = new Intent(_settingsActivity, typeof(LockActivity));

                                Bundle data = new Bundle();
                                data.PutBoolean("IsEditMode", false);
                                data.PutBoolean("CanCancel", true);
                                data.PutString("VerificationPin", Settings.Current.PinValue);

                                intent.PutExtras(data);

                                _settingsActivity.StartActivityForResult(intent, (int)UIDestinationType.Lock);

                                _settingsActivity.OverridePendingTransition(Resource.Animation.slide_in_right, Resource.Animation.slide_out_left);
                            });

                            // Shown on the UI thread, and only while the activity is not
                            // finishing; an exception from Show is caught and ignored so the
                            // toggle does not crash the screen.
                            _settingsActivity.RunOnUiThread(() =>
                            {
                                if (!_settingsActivity.IsFinishing)
                                {
                                    try
                                    {
                                        alert.Show();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            });

                        }
                        else
                        {

                            // No PIN is set yet, so LockActivity opens in edit mode to create one,
                            // with cancel allowed.
                            var intent = new Intent(_settingsActivity, typeof(LockActivity));

                            var data = new Bundle();
                            data.PutBoolean("CanCancel", true);
                            data.PutBoolean("IsEditMode", true);

                            intent.PutExtras(data);

                            _settingsActivity.StartActivityForResult(intent, (int)UIDestinationType.Lock);

                            _settingsActivity.OverridePendingTransition(Resource.Animation.slide_in_right, Resource.Animation.slide_out_left);

                        }

                        break;

                    // Turning saved searches off also deletes every stored search word.
                    case SettingProperty.SavedSearches:

                        Settings.Current.IsSavingSearch = e.IsChecked;

                        if (!e.IsChecked)
                        {
                            await EltaTo.Models.UserSearchWord.DeleteAllAsync();
                        }

                        break;

                    case SettingProperty.ShareStatistics:

                        Settings.Current.IsSharingStats = e.IsChecked;

                        break;
                }
            }
        }

        List<SwitchCompat> _switches = new List<SwitchCompat>();

        /// <summary>
        /// Detaches the handler from each switch handed out by GetView and disposes it. Then it
        /// drops the setting lists and the activity, so later switch events return early.
        /// </summary>
        public void Destroy()
        {
            for (int i = 0; i < _switches.Count; i++)
            {
                if (_switches[i] != null)
                {
                    _switches[i].CheckedChange -= SettingSwitch_CheckedChange;

                    _switches[i]?.Dispose();

                    _switches[i] = null;
                }
            }

            _feedBacksettings = null;
            _aboutSettings = null;
            _upgradeSettings = null;
            _profileSettings = null;
            _pinSetting = null;
            _settingsActivity = null;
        }
    }

    /// <summary>
    /// Marker row type for section headers. IsEnabled disables rows of exactly this type, and
    /// GetItemViewType gives them a header layout.
    /// </summary>
    public class HeaderPlaceholderSetting : ApplicationSetting
    {
        /// <summary>
        /// Returns a new header carrying the same base field values.
        /// </summary>
        public override ApplicationSetting CreateCopy()
        {
            return new HeaderPlaceholderSetting()
            {
                Description = Description,
                SectionType = SectionType,
                RequiresLogin = RequiresLogin,
                IsHideForAnonymous = IsHideForAnonymous,
                IsHideForAuthenticated = IsHideForAuthenticated,
                PropertyType = PropertyType
            };
        }
    }

    /// <summary>
    /// Derives from Java.Lang.Object so it can be stored in View.Tag and read back when a row view
    /// is recycled.
    /// </summary>
    public class SettingViewHolder : Java.Lang.Object
    {
        public TextView Title { get; set; }

        public SwitchCompat SettingSwitch { get; set; }

        public TextView Value { get; set; }
    }
}
