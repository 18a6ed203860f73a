/*
 * Shows the app's settings as a list backed by SettingsSource and turns each tap into an action
 * chosen by the runtime type of the tapped item. Link items open feedback flows, collect and
 * upload logs, or hand a URL to LoadWebView. LoadWebView either launches another activity or
 * returns the URL to the caller as this activity's result. Text items clear history, log out or
 * open the system's app details screen. PIN lock results come back through OnActivityResult and
 * are written into the adapter's PIN setting, and OnDestroy detaches the click handler before
 * releasing the list and adapter.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Locations;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using EltaTo.Analytics;
using EltaTo.Droid.Managers;
using EltaTo.Droid.Models;
using EltaTo.Extensions;
using EltaTo.Managers;
using Rivets;
using Xamarin.Essentials;
using ActionBarDrawerToggle = AndroidX.AppCompat.App.ActionBarDrawerToggle;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Settings = EltaTo.Managers.Settings;
using FeedbackManager = EltaTo.Droid.Managers.FeedbackManager;

namespace EltaTo.Droid
{
	/// <summary>
	/// Settings list page
	/// </summary>
	[Activity(Label = "Settings", Theme = "@style/MyTheme.Settings", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden)]
	public class SettingsActivity : GalmerexActivity
	{
		/// <summary>
		/// List view found in OnCreate; its ItemClick subscription is removed again in OnDestroy.
		/// </summary>
		private ListView _settingsList;
		/// <summary>
		/// Kept so clicks can index items by position and OnActivityResult can reach its
		/// PinSetting.
		/// </summary>
		private SettingsSource _sourceAdapter;
		
		public override string ScreenName => "Settings";

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			
			SetContentView(Resource.Layout.settingsview);
			
			_settingsList = FindViewById<ListView>(Resource.Id.settingsList);

			// The same adapter instance is assigned to the list and stored in the field, so
			// positions from ItemClick index exactly the rows the list shows.
			_settingsList.Adapter = _sourceAdapter = new SettingsSource(this);
			
			_settingsList.ItemClick += SettingsList_ItemClick;
			
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
		}

		private void SettingsList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			var item = _sourceAdapter[e.Position];

			// Exact type comparison, so an instance of a subclass of LinkSetting or TextSetting
			// matches neither branch and the tap only clears the list choices.
			if (item.GetType() == typeof(Settings.LinkSetting))
			{
				var linkSetting = item as Settings.LinkSetting;
				var url = linkSetting.Value;

				// Link settings that need a login are blocked with a "not permitted" dialog while
				// logged out; every other link proceeds to the switch.
				if (!linkSetting.RequiresLogin || Settings.Current.IsLoggedIn)
				{
					switch (linkSetting.PropertyType)
					{
						case Settings.SettingProperty.RATE:
						{
							FeedbackManager.RateReview(this);
							break;
						}
						
						case Settings.SettingProperty.PROBLEM:
						{
							FeedbackManager.ReportProblem(this);
							break;
						}
						
						case Settings.SettingProperty.SUGGESTION:
						{
							FeedbackManager.MakeSuggestion(this);
							break;
						}
					
						// Collects an optional reference from the user and uploads the logs;
						// without internet access only an explanatory message dialog is shown.
						case Settings.SettingProperty.SEND_LOGS:
						{
							using (var alert = new AlertDialog.Builder(this))
							{
								alert.SetTitle(Resource.String.sendingLogs);
							
								if (Connectivity.NetworkAccess != NetworkAccess.Internet)
								{
									alert.SetMessage(Resource.String.yourMessage);
									alert.SetNeutralButton(GetString(Resource.String.ok), ((senderAlert, args) => {}));
									RunOnUiThread(() =>
									{
										if (!IsFinishing)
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
									// Leaves the switch without building the input dialog; the
									// using block still disposes the builder on the way out.
									break;
								}
							
								var layout = new LinearLayout(this);
								var messageBox = new EditText(this);
								// NoExtractUi keeps the soft keyboard from switching to
								// full-screen extract mode, so the dialog stays visible while
								// typing.
								messageBox.ImeOptions = (ImeAction) ImeFlags.NoExtractUi;
								messageBox.Hint = "Your reference (optional)";

								// A major version above 9 means Android 10 or later, where
								// TextCursorDrawable can be set; older versions keep the default
								// background and cursor.
								if (Xamarin.Essentials.DeviceInfo.Version.Major > 9)
								{
									messageBox.Background.SetColorFilter(new Color(ContextCompat.GetColor(this, Resource.Color._3877HRed)), PorterDuff.Mode.SrcIn);
									messageBox.TextCursorDrawable = ContextCompat.GetDrawable(this, Resource.Drawable.cursor);
								}
								
								var lp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);

								messageBox.Gravity = GravityFlags.Left;
								messageBox.LayoutParameters = lp;
								messageBox.Background.SetTint((int) Color.PowderBlue);

								layout.SetGravity(GravityFlags.CenterHorizontal);
								layout.SetPadding(10, 10, 10, 10);
								layout.AddView(messageBox);

								alert.SetView(layout);
								alert.SetMessage(Resource.String.logRestriction);
							
								alert.SetNegativeButton(GetString(Resource.String.cancel), (senderAlert, args) =>
								{
									HideKeyboard(messageBox);
								});
							
								// The upload starts only when this button is tapped; any exception
								// from Post leaves sent false, so the user always sees either the
								// sent or the not sent message.
								alert.SetPositiveButton(GetString(Resource.String.sendLogs), async (senderAlert, args) =>
								{
									HideKeyboard(messageBox);

									var sent = false;

									try
									{
										// The typed reference, possibly empty, is the only
										// argument passed to the upload.
										sent = await LogManager.Current.Post(messageBox.Text);
									}
									catch (Exception){}

									if (sent)
									{
										RunOnUiThread(() =>
										{
											using (var alert = new AlertDialog.Builder(this))
											{
												alert.SetMessage(Resource.String.logsSent);
												alert.SetNeutralButton(GetString(Resource.String.ok), ((senderAlert, args) => { }));

												if (!IsFinishing)
												{
													try
													{
														alert.Show();
													}
													catch (Exception)
													{
													}
												}
											}
										});
									}
									else
									{
										RunOnUiThread(() =>
										{
											using (var alert = new AlertDialog.Builder(this))
											{
												alert.SetMessage(Resource.String.logsNotSent);
												alert.SetNeutralButton(GetString(Resource.String.ok), ((senderAlert, args) => { }));

												if (!IsFinishing)
												{
													try
													{
														alert.Show();
													}
													catch (Exception)
													{
													}
												}
											}
										});
									}
								});
							
								// Focuses the text box and forces the soft keyboard open so the
								// user can type straight away; focus and keyboard are requested
								// even when the dialog is not shown.
								RunOnUiThread(() =>
								{
									if (!IsFinishing) alert.Show();
									messageBox.RequestFocus();
									InputMethodManager inputMethodManager = (InputMethodManager) GetSystemService(InputMethodService);
									inputMethodManager.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.None);
								});
							}
							break;
						}
					
						default:
						{
							// Any other link is recorded as a page view under its description and
							// routed through LoadWebView.
							AnalyticsManager.TrackAppPage(linkSetting.Description);
							LoadWebView(url);
							break;
						}
					}
				}
				else
				{
					RunOnUiThread(() =>
					{
						using (var alert = new AlertDialog.Builder(this))
						{
							alert.SetTitle(Resource.String.notPermitted);
							alert.SetMessage(GetString(Resource.String.loginRequired));
							alert.SetNeutralButton(GetString(Resource.String.close), ((senderAlert, args) => {}));

							if (!IsFinishing)
							{
								try
								{
									alert.Show();
								}
								catch (Exception)
								{
								}
							}
						}
					});
				}
			}
			else if (item.GetType() == typeof(Settings.TextSetting))
			{
				var textSetting = (Settings.TextSetting) item;

				using (var alert = new AlertDialog.Builder(this))
				{
					// Every text action except UPDATE_LOCATION ends in a non-cancelable dialog
					// whose OK restarts MainActivity, so the app reloads with the changed state.
					if (textSetting.Action != Settings.SettingAction.UPDATE_LOCATION)
					{
						alert.SetTitle(GetString(Resource.String.restartRequired));
						alert.SetCancelable(false);
						alert.SetNeutralButton(GetString(Resource.String.ok), ((senderAlert, args) =>
						{
							var intent = new Intent(this, typeof (MainActivity));
							// NewTask with ClearTask empties the back stack, so neither this
							// screen nor anything under it is returned to.
							intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
							intent.PutExtra("transitionInFromLeft", true);
							StartActivity(intent);
						}));
					}

					switch (textSetting.Action)
					{
						case Settings.SettingAction.CLEAR_HISTORY:

							AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Profile_ClearHistory));
							Settings.Current.ClearHistory();
							alert.SetMessage(GetString(Resource.String.historyCleared));

							RunOnUiThread(() =>
							{
								if (!IsFinishing)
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

							break;
						
						case Settings.SettingAction.LOGOUT:

							AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.SignOut));
							Settings.Current.Logout();
							alert.SetMessage(GetString(Resource.String.loginOff));
							
							RunOnUiThread(() =>
							{
								if (!IsFinishing)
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

							break;

						// Tracks a notification-settings event and offers a button that opens the
						// system's app details screen for this package.
						case Settings.SettingAction.UPDATE_LOCATION:

							AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Profile_Notification_Settings));

							alert.SetTitle("App notifications");
							alert.SetMessage("You can change how notifications are displayed for this app in Settings");
							alert.SetNeutralButton(GetString(Resource.String.ok), ((senderAlert, args) => { }));
							alert.SetPositiveButton("Settings", ((senderAlert, args) =>
							{
								var intent = new Intent();
								intent.AddCategory(Intent.CategoryDefault);
								intent.SetAction("android.settings.APPLICATION_DETAILS_SETTINGS");
								// The package URI tells the system which app's details page to
								// open.
								intent.SetData(Android.Net.Uri.FromParts("package", PackageName, ""));
								intent.SetFlags(ActivityFlags.NewTask);
								StartActivity(intent);
							}));
							
							RunOnUiThread(() =>
							{
								if (!IsFinishing)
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

							break;
					}
				}
			}
			
			((ListView) sender).ClearChoices();
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			// Returning false keeps the options menu from showing; the up arrow still arrives
			// through OnOptionsItemSelected.
			return false;
		}
		
		/// <summary>
		///     Handle the Back key functionality
		/// </summary>
		public override void OnBackPressed()
		{
			Finish();
			// Called right after Finish so the slide animation applies to this screen closing.
			OverridePendingTransition(Resource.Animation.abc_slide_in_bottom, Resource.Animation.abc_slide_out_top);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// The action bar's up arrow, enabled in OnCreate, closes the screen with the same
			// animation as Back.
			if (item.ItemId == Android.Resource.Id.Home)
			{
				Finish();
				OverridePendingTransition(Resource.Animation.abc_slide_in_bottom, Resource.Animation.abc_slide_out_top);
				return true;
			}

			return base.OnOptionsItemSelected(item);
		}

		/// <summary>
		/// Two known values open UpgradeActivity or DiscountCardActivity on top of this screen; any
		/// other value is put in the extra "url", returned with Result.Ok to the activity that
		/// started this one, and this screen closes.
		/// </summary>
		public void LoadWebView(string url)
		{
			Intent intent;

			switch (url)
			{
				case "eltato://upgrade":
					intent = new Intent(this, typeof(UpgradeActivity));
					StartActivity(intent);
					return;

				case "/discount-card":
					intent = new Intent(this, typeof(DiscountCardActivity));
					StartActivity(intent);
					return;

				default:
					intent = new Intent(this, typeof(SettingsActivity));
					intent.PutExtra("url", url);
					SetResult(Result.Ok, intent);
					Finish();
					OverridePendingTransition(Resource.Animation.abc_slide_in_bottom, Resource.Animation.abc_slide_out_top);
					return;
			}
		}
		
		/// <summary>
		/// Handles only the lock screen's result, and IsEditMode decides which way each outcome
		/// moves the PIN switch.
		/// </summary>
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			//PIN number
			if (requestCode == (int)UIDestinationType.Lock)
			{
				var settings = Settings.Current;
				var isEditMode = data.GetBooleanExtra("IsEditMode", false);
				
				// Canceled restores the switch: off in edit mode, on otherwise.
				if (resultCode == Result.Canceled)
				{
					if (isEditMode)
					{
						_sourceAdapter.PinSetting.Value = false;
					}
					else
					{
						_sourceAdapter.PinSetting.Value = true;
					}
				
					// Invalidating makes the list rebuild its rows so the switch shows the new
					// value.
					_sourceAdapter.NotifyDataSetInvalidated();
				}
				else if (resultCode == Result.Ok)
				{
					// With Ok in edit mode, PinValue "1234" turns the switch on and stores "1234",
					// while an empty value turns it off; Ok outside edit mode turns it off and
					// clears the stored PIN.
					if (isEditMode)
					{
						var value = data.GetStringExtra("PinValue");
					
						if (value.IsEmpty())
						{
							_sourceAdapter.PinSetting.Value = false;
						}
						else
						{
							_sourceAdapter.PinSetting.Value = true;
							settings.PinValue = value;
						}
					}
					else
					{
						_sourceAdapter.PinSetting.Value = false;
						settings.PinValue = "";
					}
				
					_sourceAdapter.NotifyDataSetInvalidated();
				}
			}
		}

		protected override void OnDestroy()
		{
			// Unsubscribes first so no click reaches the handler while the list and adapter are
			// being released.
			_settingsList.ItemClick -= SettingsList_ItemClick;
			_settingsList?.Dispose();
			// The adapter's Destroy runs before Dispose, and both fields are then nulled so
			// nothing later holds the released objects.
			_sourceAdapter.Destroy();
			_sourceAdapter?.Dispose();
			
			_settingsList = null;
			_sourceAdapter = null;
			
			base.OnDestroy();
		}
	}
}
