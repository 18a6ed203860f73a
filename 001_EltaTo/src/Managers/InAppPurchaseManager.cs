/*
 * Singleton that wraps the cross-platform billing plugin. It loads product details for the stored
 * subscription and in-app ids, runs purchases, reloads owned purchases and copies ad-free state
 * into Settings. SetQueryProductIds should run first: FetchAllProductsAsync only queries the
 * stored id arrays, and GetProduct searches the AllProducts list that it fills. Each billing call
 * connects for one item type and disconnects in a finally block. A successful purchase passes
 * through ProductPurchasedAsync, which saves a receipt through TransactionManager, and then
 * through OnProductPurchased, which updates the cached lists. Results reach callers through the
 * events and the HasReceived flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;


using System.Threading.Tasks;
using EltaTo.Extensions;
using EltaTo.Models;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace EltaTo.Managers
{
	public class InAppPurchaseManager
	{
		/// <summary>
		/// Lazy gives one shared instance, created on first access to Current; the private
		/// constructor blocks other instances.
		/// </summary>
		static readonly Lazy<InAppPurchaseManager> _instance = new Lazy<InAppPurchaseManager>(() => new InAppPurchaseManager());
		public static InAppPurchaseManager Current { get { return _instance.Value; } }
		List<InAppProduct> _purchasedProducts;
		List<InAppProduct> _availableProducts;
		private InAppPurchaseManager ()
		{
		}

		string[] _queryProductIdSubscriptions;
		string[] _queryProductIdInAppPurchases;
		/// <summary>
		/// Stores the id arrays and then fetches at once. After one completed fetch, a later call
		/// still replaces the arrays but fetches nothing.
		/// </summary>
		public async Task SetQueryProductIds(string[] subscriptionProductIds, string[] inAppProductIds)
		{
			_queryProductIdSubscriptions = subscriptionProductIds;
			_queryProductIdInAppPurchases = inAppProductIds;
				
			await FetchAllProductsAsync ().ConfigureAwait (false);
		}
		public async Task FetchAllProductsAsync()
		{
			// HasReceivedProducts is set by OnReceivedValidProducts, so at most one fetch runs to
			// completion per app run.
			if (HasReceivedProducts)
				return;
		
			var products = new List<InAppBillingProduct>();

			if ((_queryProductIdSubscriptions != null) && (_queryProductIdSubscriptions.Length != 0)) {
				// Each item type gets its own connect/query/disconnect cycle. A billing exception
				// for subscriptions is logged, and the in-app query below still runs.
				try {
					if (await CrossInAppBilling.Current.ConnectAsync (ItemType.Subscription))
						products.AddRange(await CrossInAppBilling.Current.GetProductInfoAsync (ItemType.Subscription, _queryProductIdSubscriptions));
				} catch (InAppBillingPurchaseException ex) {
					LogManager.Current.Log (string.Format ("Failed to fetch subscription product details {0}", ex.InnerException), true);
				} finally {
					await CrossInAppBilling.Current.DisconnectAsync ();
				}	
			}

			if ((_queryProductIdInAppPurchases != null) && (_queryProductIdInAppPurchases.Length != 0)) {

				try {
					if (await CrossInAppBilling.Current.ConnectAsync (ItemType.InAppPurchase))
						products.AddRange(await CrossInAppBilling.Current.GetProductInfoAsync (ItemType.InAppPurchase, _queryProductIdInAppPurchases));
				} catch (InAppBillingPurchaseException ex) {
					LogManager.Current.Log (string.Format ("Failed to fetch in app purchase product details {0}", ex.InnerException), true);
				} finally {
					await CrossInAppBilling.Current.DisconnectAsync ();
				}	
			}

			// Reached even when both queries failed, so AllProducts becomes an empty list and the
			// "received" event still fires.
			AllProducts = new List<InAppProduct>();

			foreach(var product in products) {
				AllProducts.Add(new InAppProduct(product));
			}			

			OnReceivedValidProducts (EventArgs.Empty);
		}

		/// <summary>
		/// Returns true only when the store returned a purchase. An id missing from AllProducts
		/// returns false without raising any event.
		/// </summary>
		public async Task<bool> PurchaseItem(string productId, string payload)
		{
			var itemType = ItemType.InAppPurchase;
			bool retVal = false;

			var billing = CrossInAppBilling.Current;

			var product = GetProduct (productId);
			if (product != null) {
				// Both subscription kinds are bought through the Subscription item type; every
				// other product type uses InAppPurchase.
				if (product.ProductType == InAppProduct.TypeOfProduct.Subscription || product.ProductType == InAppProduct.TypeOfProduct.NonRenewingSubscription) {
					itemType = ItemType.Subscription;
				}

				try {
					var connected = await billing.ConnectAsync (itemType);
					// Returning here still runs the finally block, so the billing connection is
					// closed.
					if (!connected) {
						//Couldn't connect to billing, could be offline, alert user
						retVal = false;
						return false;
					}

					//try to purchase item
					var purchase = await billing.PurchaseAsync (productId, itemType, payload);

					//Possibility that a null came through.
					if (purchase == null) {
						LogManager.Current.Log ("Purchase data null", false);
						retVal = false;
						OnPurchaseFailed(EventArgs.Empty);
					} else {
						retVal = true;
						// The purchase is stored on the AllProducts instance before the receipt is
						// created, because ProductPurchasedAsync reads it from the product.
						product.Purchase = purchase;
						await this.ProductPurchasedAsync (product);
						ProductPurchaseEventArgs e = new ProductPurchaseEventArgs () {
							Product = product,
						};
						OnProductPurchased (e);

					}
				} catch (InAppBillingPurchaseException ex) {
					var msg = string.Empty;
					// Only UserCancelled raises PurchaseUserCanceled; every other store error
					// raises PurchaseFailed. The message is used only for the log.
					switch (ex.PurchaseError) {
					case PurchaseError.AppStoreUnavailable:
						msg = "Currently the app store seems to be unavailble. Try again later.";
						OnPurchaseFailed (EventArgs.Empty);
						break;
					case PurchaseError.BillingUnavailable:
						msg = "Billing seems to be unavailable, please try again later.";
						OnPurchaseFailed (EventArgs.Empty);
						break;
					case PurchaseError.PaymentInvalid:
						msg = "Payment seems to be invalid, please try again.";
						OnPurchaseFailed (EventArgs.Empty);
						break;
					case PurchaseError.PaymentNotAllowed:
						msg = "Payment does not seem to be enabled/allowed, please try again.";
						OnPurchaseFailed (EventArgs.Empty);
						break;
					case PurchaseError.UserCancelled:
						msg = "User cancelled purchase process.";
						OnPurchaseUserCanceled (EventArgs.Empty);
						break;
					default:
						msg = "General purchase error";
						OnPurchaseFailed (EventArgs.Empty);
						break;
					}
					LogManager.Current.Log (string.Format ("Failed to purchase in app product (purchase exception). \n{0}\n {1}", msg, ex.InnerException), true);
				} catch (Exception ex) {
					OnPurchaseFailed (EventArgs.Empty);
					LogManager.Current.Log (string.Format ("Failed to purchase in app product (other) {0}", ex.InnerException), true);
				} finally {
					await billing.DisconnectAsync ();
				}	
			}
			return retVal;
		}

		/// <summary>
		/// Merges owned subscriptions and in-app purchases. A type whose query threw returns null
		/// and is skipped. PurchasedProducts is replaced only when at least one purchase came back;
		/// otherwise its lazily built value stays.
		/// </summary>
		public async Task FetchPurchasedProductsAsync()
		{
			var purchases = new List<InAppBillingPurchase> ();
			
			var subs = await FetchPurchasedProductsAsync (ItemType.Subscription);
			if (subs != null)
				purchases.AddRange (subs);

			var iaps = await FetchPurchasedProductsAsync (ItemType.InAppPurchase);
			if (iaps != null)
				purchases.AddRange (iaps);
				
			if (purchases.Count > 0) {
				PurchasedProducts = new List<InAppProduct>();
				foreach (var p in purchases) {
					var iap = GetProduct (p.ProductId);
					if (iap != null) {
						// A fresh wrapper around the same store product is created, so setting
						// Purchase here leaves the AllProducts entry untouched. Purchases whose id
						// is not in AllProducts are dropped.
						var prr = new InAppProduct (iap.Product);
						prr.Purchase = p;

						PurchasedProducts.Add (prr);

						if (p.ProductId.Contains ("com.drugs.app.adfree.")) {
							Settings.Current.IsAdFree = true;
							// The ad-free expiry is derived from the product id and the UTC
							// transaction date by TransactionReceipt.CalculateExpiryDate.
							Settings.Current.AdFreeExpiration = TransactionReceipt.CalculateExpiryDate (p.ProductId, p.TransactionDateUtc.ToUniversalTime ());
							Settings.Current.AdFreeProductId = p.ProductId;
						}

					}

				}
			}
			OnReceivedValidPurchasedProducts(EventArgs.Empty);
		}

		/// <summary>
		/// Returns null when billing throws, an empty list when the connection fails, and otherwise
		/// the store's purchases for this item type.
		/// </summary>
		private async Task<List<InAppBillingPurchase>> FetchPurchasedProductsAsync(ItemType itemType)
		{
			var purchases = new List<InAppBillingPurchase> ();
			try
			{
				var connected = await CrossInAppBilling.Current.ConnectAsync(itemType);
				if (connected)
				{
					//check purchases

					var results = await CrossInAppBilling.Current.GetPurchasesAsync(itemType);

					purchases.AddRange (results);
				}
			}
			catch (InAppBillingPurchaseException ex)
			{
				LogManager.Current.Log (string.Format("Failed to fetch in app purchased product details for {0} {1}",itemType,ex.InnerException), true);
				return null;
			}
			finally
			{
				await CrossInAppBilling.Current.DisconnectAsync();
			}

			return purchases;
		}

		/// <summary>
		/// Matches by exact id against AllProducts, so AllProducts must have been assigned by
		/// FetchAllProductsAsync first.
		/// </summary>
		public InAppProduct GetProduct(string productId)
		{
			var prod = AllProducts.Find (item => item.ProductId == productId);
			if (prod == null)
				return null;
			return prod;
		}
		/// <summary>
		/// Reading PurchasedProducts may build it lazily from stored receipts and Settings before
		/// the search.
		/// </summary>
		public InAppProduct GetPurchase(string productId)
		{
			var prod = PurchasedProducts.Find (item => item.ProductId == productId);
			if (prod == null)
				return null;
			return prod;
		}

		/// <summary>
		/// Always saves a receipt. Only non-renewing products whose receipt id carries the ad-free
		/// prefix also update Settings and, when a notification service exists, schedule a local
		/// notification built from the receipt.
		/// </summary>
		public async Task ProductPurchasedAsync(InAppProduct product)
		{
			LogManager.Current.Log ("Product Purchased for "+product.ProductId, false);

			var tx = TransactionManager.Current.CreateReceipt (product);

			if (product.Is(InAppProduct.TypeOfProduct.NonRenewingSubscription) && tx.ProductId.Contains("com.drugs.app.adfree.")) { 
				Settings.Current.IsAdFree = true; 
				Settings.Current.AdFreeExpiration = tx.ExpirationDate;
				Settings.Current.AdFreeProductId = tx.ProductId;
				if ( NotificationManager.Current.Service != null )
					NotificationManager.Current.Service.CreateLocalNotification (tx);
			}

			await TransactionManager.Current.SaveReceipt (tx).ConfigureAwait (false);
		}

		public bool HasReceivedProducts { get; set; }
		public bool HasReceivedPurchases { get; set; }

		public List<InAppProduct> AllProducts{ get; set; }

		/// <summary>
		/// Built once from AllProducts and cached until the setter assigns null, as
		/// OnProductPurchased does. If it is read before products arrive, the empty result stays
		/// cached.
		/// </summary>
		public List<InAppProduct> AvailableProducts { 
			get {
				if (_availableProducts == null) {

					var products = ConfigurationManager.Current.Config.AppProducts;

					_availableProducts = new List<InAppProduct> ();
					if(AllProducts != null)
					{
						foreach (var product in AllProducts) {

							// Only ids listed in the app configuration's AppProducts are offered.
							if (products.Contains (product.ProductId)) {

								switch (product.ProductType) {
								case InAppProduct.TypeOfProduct.Consumable:
									_availableProducts.Add (product);
									break;
								case InAppProduct.TypeOfProduct.Subscription:
									// Neither subscription kind is offered while the user is
									// ad-free. Consumables are always offered, and Unknown
									// products only while they have no Purchase.
									if (Settings.Current.IsAdFree)
										continue;
									_availableProducts.Add (product);
									break;
								case InAppProduct.TypeOfProduct.NonRenewingSubscription:
									if (Settings.Current.IsAdFree)
										continue;
									_availableProducts.Add (product);
									break;
								default:
									if (!product.Purchased) {
										_availableProducts.Add (product);
									}
									break;
								}
							}
						}
					}
				}
				return _availableProducts;
			}
			set {
				_availableProducts = value;
			}
		}

		/// <summary>
		/// Lazily built from receipts. At most one product is taken: the non-renewable receipt with
		/// the latest expiration date whose id is in AllProducts. That shared AllProducts instance
		/// has its Purchase set.
		/// </summary>
		public List<InAppProduct> PurchasedProducts { 
			get{
				if (_purchasedProducts == null) {
					_purchasedProducts = new List<InAppProduct>();
					foreach (var tx in TransactionManager.Current.Receipts.FindAll(item =>{
						return item.PurchaseType == TransactionReceipt.TransactionType.SubscriptionNonRenewable;
					}).OrderByDescending(item => item.ExpirationDate)) {
						var product = GetProduct(tx.ProductId);
						if (product != null) {

							if (!_purchasedProducts.Exists (item => item.ProductId == product.ProductId)) {
								var purchase = tx.ToPurchase ();
								product.Purchase = purchase;
								_purchasedProducts.Add (product);
								break;
							}
						}
					} 

					// Fallback when no receipt matched: Settings alone mark the user ad-free. A
					// purchase is made up with a start date worked back from the saved expiration
					// and a null token.
					if (_purchasedProducts.Count == 0 && Settings.Current.IsAdFree == true && !StringExtension.IsEmpty(Settings.Current.AdFreeProductId)) {
						var product = GetProduct (Settings.Current.AdFreeProductId);
						if (product != null) {
							if (_purchasedProducts.FindAll (item => item.ProductId == product.ProductId).Count == 0) {
								_purchasedProducts.Add (product);
								var p = new InAppBillingPurchase () { 
									ProductId = product.ProductId,
									TransactionDateUtc = TransactionReceipt.CalculateStartDate (product.ProductId, Settings.Current.AdFreeExpiration),
									PurchaseToken = null
								};
								product.Purchase = p;
							}
						}
					}
				}
				return _purchasedProducts;
			}
			set {
				_purchasedProducts = value;
			}

		}


		#region Events and states
		public event EventHandler ReceivedValidProducts;
		public event EventHandler ReceivedValidPurchases;

		//happens when we successfully request a purchase and it is valid
		public event EventHandler<ProductPurchaseEventArgs> ProductPurchased;

		//Purchase Failed
		public event EventHandler PurchaseFailed;

		//Purchase Deferred
		public event EventHandler PurchaseDeferred;

		public event EventHandler PurchaseUserCanceled;

		public event EventHandler InAppProductRestored;


		/// <summary>
		/// The flag is set even when no handler is attached, which makes later
		/// FetchAllProductsAsync calls return early.
		/// </summary>
		public void OnReceivedValidProducts(EventArgs e)
		{
			HasReceivedProducts = true;
			if (ReceivedValidProducts != null) {
				ReceivedValidProducts (this, e);
			}
		}
		public void OnReceivedValidPurchasedProducts(EventArgs e)
		{
			HasReceivedPurchases = true;
			if (ReceivedValidPurchases != null) {
				ReceivedValidPurchases (this, e);
			}
		}

		public void OnProductPurchased(ProductPurchaseEventArgs e)
		{
			// The purchased-list add and the cache reset of AvailableProducts run only when a
			// ProductPurchased handler is attached.
			if (ProductPurchased != null) {
				Current.PurchasedProducts.Add (e.Product);
				Current.AvailableProducts = null;
				ProductPurchased (this, e);
			}
		}

		public void OnPurchaseFailed(EventArgs e)
		{
			if (PurchaseFailed != null)
				PurchaseFailed (this, e);
		}
		public void OnPurchaseDeferred(EventArgs e)
		{
			if (PurchaseDeferred != null)
				PurchaseDeferred (this, e);
		}
		public void OnPurchaseUserCanceled(EventArgs e)
		{
			if (PurchaseUserCanceled != null)
				PurchaseUserCanceled (this, e);
		}
		public void OnInAppProductRestored(EventArgs e)
		{
			if (InAppProductRestored != null)
				InAppProductRestored (this, e);
		}

		#endregion

	}

	public class ProductPurchaseEventArgs : EventArgs
	{
		public InAppProduct Product { get; set;}
	}

}
