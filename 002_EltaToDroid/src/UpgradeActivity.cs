/*
 * Lists purchasable upgrades through an UpgradeSource adapter and drives purchases through the
 * shared PurchaseManager. OnCreate shows a spinner, subscribes to the manager's product and
 * purchase events and to connectivity changes, then calls InitialiseInventory. That method builds
 * or refreshes the list once product data exists and hides the spinner. It is called again from
 * ReceivedValidProducts, on regaining internet access and after a successful purchase, while
 * losing access hides the spinner and drops the purchase handlers. OnDestroy releases views and
 * removes both kinds of subscription, and InitialiseInventory and Loading check for the nulled
 * fields.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using EltaTo.Analytics;
using EltaTo.Droid.Managers;
using EltaTo.Droid.Models;
using EltaTo.Droid.Notifications;
using Settings = EltaTo.Managers.Settings;
using AndroidX.AppCompat.App;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Newtonsoft.Json;
using Plugin.InAppBilling;
using WebView = Android.Webkit.WebView;
using Xamarin.Essentials;
using EltaTo.Extensions;
using EltaTo.Managers;
using Rivets;

namespace EltaTo.Droid
{
	[Activity(Label = "Upgrade", Theme = "@style/MyTheme.Settings", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden)]
	public class UpgradeActivity : GalmerexActivity
	{
		private ListView _upgradeList;
		private UpgradeSource _sourceAdapter;
		private ProgressBar _progressBar;
		
		public override string ScreenName => "Upgrade";
		
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			
			SetContentView(Resource.Layout.upgradeview);
			
			_upgradeList = FindViewById<ListView>(Resource.Id.upgradeList);
			
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			
			_progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
			_progressBar.BringToFront();
			_progressBar.Max = 100;
			_progressBar.Progress = 50;
			// Indeterminate mode shows continuous motion until Loading(false) hides the bar.
			_progressBar.Indeterminate = true;
			
			// The spinner stays visible until InitialiseInventory finds products or a purchase
			// callback ends the wait.
			Loading(true);
			
			attachEvents();

			Connectivity.ConnectivityChanged += ConnectivityChanged;

			InitialiseInventory();
		}

		/// <summary>
		/// Set once product data has first been seen, so later calls skip the null check on
		/// AllProducts.
		/// </summary>
		private bool InventoryInitialised { get; set; }
		
		/// <summary>
		/// Returns without work while PurchaseManager has no product list. Otherwise it restores
		/// earlier transactions, then on the UI thread creates the adapter on first use, reloads
		/// its products and hides the spinner.
		/// </summary>
		private void InitialiseInventory()
		{
			// Perform any needed actions to check our local inventory.
			LogManager.Current.Log("Retrieve Products");

			if (!InventoryInitialised)
			{
				if (PurchaseManager.Current.AllProducts == null)
				{
					return;
				}

				InventoryInitialised = true;
			}

			PurchaseManager.Current.RestoreFromTransactions();
			
			RunOnUiThread(() =>
			{
				// _upgradeList is null after OnDestroy, so a late call does not touch released
				// views.
				if (_upgradeList != null)
				{
					if (_sourceAdapter == null)
					{
						_upgradeList.Adapter = _sourceAdapter = new UpgradeSource(this);
					}

					_sourceAdapter.ResetProducts();
					_sourceAdapter.NotifyDataSetChanged();
					Loading(false);
				}
			});

			LogManager.Current.Log(string.Format("Products retrieved: {0}", PurchaseManager.Current.AllProducts.Count));
		}
		
		/// <summary>
		/// Guarded because OnDestroy nulls the bar while work posted to the UI thread may still run
		/// afterwards.
		/// </summary>
		public void Loading(bool isLoading)
		{
			if (_progressBar == null)
			{
				return;
			}
			
			if (isLoading)
			{
				_progressBar.Visibility = ViewStates.Visible;
			}
			else
			{
				_progressBar.Visibility = ViewStates.Gone;
			}
		}

		private void ReceivedValidProducts(object sender, EventArgs e)
		{
			// Ignores the event until the manager reports that products were received.
			if (!PurchaseManager.Current.HasReceivedProducts)
			{
				return;
			}
			
			InitialiseInventory();
		}

		/// <summary>
		/// Losing internet hides the spinner and detaches purchase events; regaining it reattaches
		/// them, refreshes the list and initialises the manager if it still has no products. This
		/// handler itself stays subscribed until OnDestroy.
		/// </summary>
		private async void ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
		{
			if (Connectivity.NetworkAccess != NetworkAccess.Internet)
			{
				Loading(false);

				detachEvents();

				return;
			}

			attachEvents();

			InitialiseInventory();

			if (!PurchaseManager.Current.HasReceivedProducts)
			{
				await PurchaseManager.Current.InitializeAsync();
			}
		}
		
		/// <summary>
		/// Tracks the attempt, then asks PurchaseManager to buy the product with the device's
		/// Android ID as the second argument. The returned result is only logged; the UI reacts
		/// through the purchased, cancelled, failed and deferred handlers, and exceptions here are
		/// swallowed.
		/// </summary>
		public async Task PurchaseItem(string productId)
		{
			try
			{
				AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Upgrade_Purchase, productId));
				
				string uuid = Android.Provider.Settings.Secure.GetString(ContentResolver, Android.Provider.Settings.Secure.AndroidId);
				var result = await PurchaseManager.Current.PurchaseItem(productId, uuid);
				LogManager.Current.Log(string.Format("Product Purchase request made for {0} result {1}", productId, result));
			}
			catch (Exception){}
		}

		/// <summary>
		/// After a purchase, registers for notifications, prompts logged-out users to sign in,
		/// records success, then hides the spinner and refreshes the list. Each of the first three
		/// steps has its own try block, so a failure there does not stop the refresh.
		/// </summary>
		private void ProductPurchased(object sender, ProductPurchaseEventArgs e)
		{
			var product = e.Product;
			var purchase = e.Purchase;

			string uuid = Android.Provider.Settings.Secure.GetString(ContentResolver, Android.Provider.Settings.Secure.AndroidId);

			try
			{
				// Register for notifications - can do this as many times as needed
				Notifications.NotificationManager.Current.Register();
			}
			catch (Exception e1)
			{
				LogManager.Current.Log("Failed to register for notifications");
			}

			try
			{
				if (!EltaTo.Managers.Settings.Current.IsLoggedIn)
				{
					RunOnUiThread(() =>
					{
						using (
							var alert =
								new AlertDialog.Builder(this))
						{
							alert.SetMessage(GetString(Resource.String.loginToGalmerex));

							alert.SetPositiveButton(GetString(Resource.String.ok),
								((senderAlert, args2) =>
								{
									// Default sign-in address, replaced by the Value of the
									// account-settings link described "Sign in" when such a link
									// exists and its Value is not empty.
									var url = WebApplication.GetUrl("/account/login");

									var loginUrlSetting = EltaTo.Managers.Settings.Current.ApplicationSettings.Find(item => item.SectionType == EltaTo.Managers.Settings.SettingsSectionType.AccountSettings
										&& item.GetType() == typeof(EltaTo.Managers.Settings.LinkSetting) &&
										item.Description == "Sign in") as EltaTo.Managers.Settings.LinkSetting;

									if (loginUrlSetting != null && !loginUrlSetting.Value.IsEmpty())
									{
										url = loginUrlSetting.Value;
									}
									
									// Restarts MainActivity on a cleared task, passing the sign-in
									// URL and transitionInFromLeft in the extras bundle.
									Intent intent = new Intent(this, typeof (MainActivity));
									intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);

									var bundle = new Bundle();
									bundle.PutBoolean("transitionInFromLeft", true);
									bundle.PutString("url", url);
									intent.PutExtras(bundle);
									StartActivity(intent);
								}));

							alert.SetNeutralButton(GetString(Resource.String.cancel),
								((senderAlert, args2) =>
								{
								}));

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
			catch (Exception exception)
			{
				LogManager.Current.Log(string.Format("Purchase error. {0}", exception), true);
				ShowAlert("", GetString(Resource.String.upgradeError));	
			}

			try
			{
				AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Upgrade_Purchase_Success, product.ProductId));
			}
			catch (Exception){}

			PurchaseComplete();
			
			RunOnUiThread(() =>
			{
				// The adapter may not exist yet if this event arrives before InitialiseInventory
				// has built it.
				if (_sourceAdapter == null)
				{
					_upgradeList.Adapter = _sourceAdapter = new UpgradeSource(this);
				}

				_sourceAdapter.ResetProducts();
				_sourceAdapter.NotifyDataSetChanged();
				Loading(false);
			});
		}

		/// <summary>
		/// Cancellation, failure and deferral all end the wait the same way; only failure also
		/// tells the user.
		/// </summary>
		private void PurchaseCancelled(object sender, EventArgs e)
		{
			PurchaseComplete();
		}

		private void PurchaseFailed(object sender, EventArgs e)
		{
			ShowAlert("Transaction failed", "There was an issue with the transaction and the upgrade did not go through");
			PurchaseComplete();
		}

		private void PurchaseDeferred(object sender, EventArgs e)
		{
			PurchaseComplete();
		}

		/// <summary>
		/// Allow interaction again
		/// </summary>
		private void PurchaseComplete()
		{
			Loading(false);
		}

		/// <summary>
		/// Posts the dialog to the UI thread, so purchase callbacks can call it. The dialog is
		/// skipped while the activity is finishing, and errors from Show are ignored.
		/// </summary>
		public void ShowAlert(string title, string message)
		{
			RunOnUiThread(() =>
			{
				using (var alert = new AlertDialog.Builder(this))
				{
					alert.SetTitle(title);
					alert.SetCancelable(true);
					alert.SetMessage(message);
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

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			return false;
		}

		/// <summary>
		///     Handle the Back key functionality
		/// </summary>
		public override void OnBackPressed()
		{
			Finish();
			OverridePendingTransition(Resource.Animation.abc_slide_in_bottom, Resource.Animation.abc_slide_out_top);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == Android.Resource.Id.Home)
			{
				Finish();
				OverridePendingTransition(Resource.Animation.abc_slide_in_bottom, Resource.Animation.abc_slide_out_top);
				return true;
			}

			return base.OnOptionsItemSelected(item);
		}

		protected override void OnDestroy()
		{
			// Views and adapter are released and nulled first, so callbacks that still run find
			// them null where they check.
			_sourceAdapter?.Destroy();
			_sourceAdapter?.Dispose();
			_upgradeList?.Dispose();
			_progressBar?.Dispose();
			
			_upgradeList = null;
			_sourceAdapter = null;
			_progressBar = null;

			// Both connectivity and purchase handlers are removed so the shared PurchaseManager no
			// longer calls into this destroyed activity.
			Connectivity.ConnectivityChanged -= ConnectivityChanged;
			
			detachEvents();
			
			base.OnDestroy();
		}

		/// <summary>
		/// Subscribes to the five PurchaseManager events that drive the list and the purchase flow;
		/// detachEvents removes the same five.
		/// </summary>
		private void attachEvents()
		{
			PurchaseManager.Current.ReceivedValidProducts += ReceivedValidProducts;
			PurchaseManager.Current.ProductPurchased += ProductPurchased;
			PurchaseManager.Current.PurchaseUserCanceled += PurchaseCancelled;
			PurchaseManager.Current.PurchaseFailed += PurchaseFailed;
			PurchaseManager.Current.PurchaseDeferred += PurchaseDeferred;
		}

		private void detachEvents()
		{
			PurchaseManager.Current.ReceivedValidProducts -= ReceivedValidProducts;
			PurchaseManager.Current.ProductPurchased -= ProductPurchased;
			PurchaseManager.Current.PurchaseUserCanceled -= PurchaseCancelled;
			PurchaseManager.Current.PurchaseFailed -= PurchaseFailed;
			PurchaseManager.Current.PurchaseDeferred -= PurchaseDeferred;
		}
	}
}
