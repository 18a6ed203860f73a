/*
 * Handles Android in-app subscriptions that remove ads, through a singleton that is created on
 * first use of Current. When the device is online, InitializeAsync initializes TransactionManager,
 * fetches product details and owned subscriptions from CrossInAppBilling, and then falls back to
 * stored receipts for an unexpired ad-free subscription. New purchases, and owned purchases with
 * no matching receipt, both pass through ProductPurchasedAsync, which builds a TransactionReceipt,
 * saves it through TransactionManager and finalizes the purchase with the store. Ad-free state is
 * written to Settings, and PurchasedProducts and the cached AvailableProducts list track what can
 * still be offered. Outcomes are reported through events raised by the On methods.
 */
using Android.App;
using EltaTo.Analytics;
using EltaTo.Models;
using EltaTo.Managers;
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EltaTo.Extensions;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using static EltaTo.Models.TransactionReceipt;
using EltaTo.Droid.Extensions;

namespace EltaTo.Droid.Managers
{
    public class PurchaseManager : IDisposable
    {
        /// <summary>
        /// Backing field for the singleton; it is assigned on the first read of Current and reused
        /// afterwards.
        /// </summary>
        private static PurchaseManager _purchaseManager;
        /// <summary>
        /// Cache behind AvailableProducts; null means the filter runs again on the next read.
        /// </summary>
        List<InAppBillingProduct> _availableProducts;
        private PurchaseManager()
        {
            PurchasedProducts = new List<InAppBillingPurchase>();
            // Keeps the manager subscribed so that a restore in TransactionManager refills
            // PurchasedProducts through RestoreFromTransactions.
            TransactionManager.Current.Restored += TransactionRestored;
        }

        public static PurchaseManager Current
        {
            get { return _purchaseManager ?? (_purchaseManager = new PurchaseManager()); }
        }

        public async Task InitializeAsync()
        {
            // Offline devices skip everything, which leaves AllProducts null, so GetProduct
            // returns null and PurchaseItem returns false until a later call gets through.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                return;

            // Runs first so TransactionManager is initialized before the fetch looks up receipts
            // by token and before SetPurchasedProductsFromTransactions reads its Receipts list.
            await TransactionManager.Current.Initialize(OSType.Android).ConfigureAwait(false);
            await FetchAllProductsAsync();
            // Runs after the store fetch because it only adds a receipt-based purchase when
            // PurchasedProducts is still empty, so store data takes precedence.
            SetPurchasedProductsFromTransactions();
        }

        public async Task FetchAllProductsAsync()
        {
            // OnReceivedValidProducts also sets this flag, so after the first call, including one
            // where the connection failed, later calls do nothing.
            if (!HasReceivedProducts)
            {
                List<InAppBillingProduct> products = new List<InAppBillingProduct>();
                if (SubscriptionProductIds != null && SubscriptionProductIds.Length > 0)
                {
                    try
                    {
                        // Each fetch opens its own billing connection, and the finally block
                        // closes it whether the connect succeeded, failed or threw.
                        var connected = await CrossInAppBilling.Current.ConnectAsync();

                        if (connected)
                        {
                            //Fetch products
                            products.AddRange(await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.Subscription, SubscriptionProductIds));

                            // Replaces AllProducts rather than merging into it; GetProduct and
                            // AvailableProducts both read from this list.
                            AllProducts = BeautifyProducts(products);
                            HasReceivedProducts = true;

                            // Called while the connection is still open, because it queries the
                            // store for subscriptions the user already owns.
                            await FetchPurchasedProductsAsync();
                        }
                    }
                    catch (InAppBillingPurchaseException ex)
                    {
                        // Only billing exceptions are caught here; other exceptions propagate
                        // after the disconnect in finally.
                        LogManager.Current.Log($"Failed to fetch subscription product details {ex.InnerException}", true);
                    }
                    finally
                    {
                        await CrossInAppBilling.Current.DisconnectAsync();
                    }
                }
                // Raised even when nothing was fetched, so listeners have to check AllProducts
                // themselves.
                OnReceivedValidProducts(EventArgs.Empty);
            }
        }


        /// <summary>
        /// Edits the store products in place and returns the same list. A name such as "Remove ads
        /// (My App)" is cut before its first '(' and becomes "Remove ads " with the trailing space
        /// kept; a '(' at index 0 leaves the name unchanged. A product with an empty name gets a
        /// fixed name chosen by its id and an empty description, and any unlisted id shows as
        /// "Unknown".
        /// </summary>
        private List<InAppBillingProduct> BeautifyProducts(List<InAppBillingProduct> products)
        {
            foreach (var product in products)
            {
                //Beautify the product information
                string name = product.Name;
                if (!name.IsEmpty())
                {
                    int index = name.IndexOf('(');
                    if (index > 0)
                    {
                        product.Name = name.Substring(0, index);
                    }
                }
                else
                {
                    switch (product.ProductId)
                    {
                        case "com.drugs.app.adfree.subscription.duration3month":
                            product.Name = "Remove ads for 3 months";
                            product.Description = "";
                            break;
                        case "com.drugs.app.adfree.subscription.duration1year":
                        case "com.drugs.app.adfree.subscription.duration1year.0099":
                            product.Name = "Remove ads for 1 year";
                            product.Description = "";
                            break;
                        default:
                            product.Name = "Unknown";
                            product.Description = "";
                            break;
                    }
                }
            }

            return products;
        }

        /// <summary>
        /// Appends the subscriptions the store reports as owned to PurchasedProducts, writes
        /// ad-free settings for each known ad-free product, and validates each purchase against
        /// stored receipts. It needs an open billing connection, which FetchAllProductsAsync
        /// provides.
        /// </summary>
        public async Task FetchPurchasedProductsAsync()
        {
            var previousPurchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.Subscription);
            // When nothing is owned, Settings is left untouched, so an earlier ad-free state is
            // not cleared here.
            if (previousPurchases == null || previousPurchases.Count() == 0)
                return;

            PurchasedProducts.AddRange(previousPurchases);

            // Walks the whole list, including entries added before this call; when several ad-free
            // purchases are present, the last one in the list decides the Settings values.
            foreach (var purchase in PurchasedProducts)
            {
                var product = GetProduct(purchase.ProductId);
                // Purchases whose product is not in AllProducts are skipped, both for the settings
                // and for validation.
                if (product != null)
                {
                    if (product.ProductId.Contains("com.drugs.app.adfree."))
                    {
                        Settings.Current.IsAdFree = true;
                        // The expiry comes from TransactionReceipt.CalculateExpiryDate, using the
                        // product id and the purchase time converted to UTC.
                        Settings.Current.AdFreeExpiration = TransactionReceipt.CalculateExpiryDate(purchase.ProductId, purchase.TransactionDateUtc.ToUniversalTime());
                        Settings.Current.AdFreeProductId = purchase.ProductId;
                    }

                    await ValidatePurchase(product, purchase);
                }
            }
        }
        /// <summary>
        /// Matches a store purchase to a saved receipt by purchase token. An unknown token is
        /// treated as a new purchase, so it is saved and finalized. A receipt that was validated as
        /// valid but has passed its expiry is reset and queued again so TransactionManager rechecks
        /// it. Receipts that are still pending or were marked invalid are left as they are.
        /// </summary>
        private async Task ValidatePurchase(InAppBillingProduct product, InAppBillingPurchase purchase)
        {
            TransactionReceipt receipt = TransactionManager.Current.FindReceipt(purchase.PurchaseToken);
            if (receipt == null)
            {
                await ProductPurchasedAsync(product, purchase);
            }
            else if (receipt.IsSaved && receipt.IsValidated && receipt.IsValid == true)
            {
                // Both sides of the comparison are in UTC, and the reset applies only to
                // subscription receipts.
                if (receipt.ExpirationDate < DateTime.Now.ToUniversalTime() && receipt.PurchaseType == TransactionType.Subscription)
                {
                    receipt.IsSaved = false;
                    receipt.IsValidated = false;
                    receipt.IsValid = null;
                    //use the existing receipt and request validation once more
                    await receipt.SaveAsync().ConfigureAwait(false);
                    await TransactionManager.Current.ProcessReceiptQueue().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Buys a product as a subscription and returns true only when the store returned a
        /// purchase, after the receipt is saved and finalized and ProductPurchased has fired. An
        /// unknown product id, or a failed connection, returns false without raising any event.
        /// Store errors raise PurchaseFailed, except user cancellation, which raises
        /// PurchaseUserCanceled.
        /// </summary>
        public async Task<bool> PurchaseItem(string productId, string payload)
        {
            ItemType itemType = ItemType.Subscription;
            bool result = false;
            var billing = CrossInAppBilling.Current;
            var product = GetProduct(productId);
            if(product != null)
            {
                try
                {
                    var connected = await billing.ConnectAsync();
                    if (!connected)
                    {
                        return false;
                    }
                    var purchase = await billing.PurchaseAsync(productId, itemType);

                    //possibility that a null came through.
                    if (purchase == null)
                    {
                        LogManager.Current.Log("Purchase data null");
                        result = false;
                        OnPurchaseFailed(EventArgs.Empty);
                    }
                    else
                    {
                        // OnProductPurchased runs after the receipt is saved; it adds the purchase
                        // to PurchasedProducts and clears the AvailableProducts cache before it
                        // notifies handlers.
                        result = true;
                        await ProductPurchasedAsync(product, purchase);
                        var eventArgs = new ProductPurchaseEventArgs
                        {
                            Product = product,
                            Purchase = purchase
                        };
                        OnProductPurchased(eventArgs);
                    }
                }
                catch (InAppBillingPurchaseException purchaseEx)
                {
                    string text = string.Empty;
                    // Each case only picks the text for the log line below; UserCancelled is the
                    // only case that raises an event other than PurchaseFailed.
                    switch (purchaseEx.PurchaseError)
                    {
                        case PurchaseError.AppStoreUnavailable:
                            text = "Currently the app store seems to be unavailble. Try again later.";
                            OnPurchaseFailed(EventArgs.Empty);
                            break;
                        case PurchaseError.BillingUnavailable:
                            text = "Billing seems to be unavailable, please try again later.";
                            OnPurchaseFailed(EventArgs.Empty);
                            break;
                        case PurchaseError.PaymentInvalid:
                            text = "Payment seems to be invalid, please try again.";
                            OnPurchaseFailed(EventArgs.Empty);
                            break;
                        case PurchaseError.PaymentNotAllowed:
                            text = "Payment does not seem to be enabled/allowed, please try again.";
                            OnPurchaseFailed(EventArgs.Empty);
                            break;
                        case PurchaseError.UserCancelled:
                            text = "User cancelled purchase process.";
                            OnPurchaseUserCanceled(EventArgs.Empty);
                            break;
                        default:
                            text = "General purchase error";
                            OnPurchaseFailed(EventArgs.Empty);
                            break;
                    }
                    LogManager.Current.Log($"Failed to purchase in app product (purchase exception). \n{text}\n {purchaseEx.InnerException}", true);
                }
                catch (Exception ex)
                {
                    // Any exception that is not a billing exception also counts as a failed
                    // purchase.
                    OnPurchaseFailed(EventArgs.Empty);
                    LogManager.Current.Log($"Failed to purchase in app product (other) {ex.InnerException}", true);
                }
                finally
                {
                    // Runs on every path past the product check, including the early return after
                    // a failed connect.
                    await billing.DisconnectAsync();
                }
            }
            return result;
        }


        /// <summary>
        /// Used both for new purchases and for owned purchases that have no receipt. The receipt is
        /// saved before FinalizePurchaseAsync, so it is stored locally even if finalizing throws.
        /// </summary>
        public async Task ProductPurchasedAsync(InAppBillingProduct product, InAppBillingPurchase purchase)
        {
            LogManager.Current.Log("Product Purchased for " + product.ProductId);

            var receipt = CreateReceipt(product, purchase);
            await TransactionManager.Current.SaveReceipt(receipt).ConfigureAwait(false);

            await CrossInAppBilling.Current.FinalizePurchaseAsync(purchase.PurchaseToken);
        }
        /// <summary>
        /// Builds an unsaved, unvalidated subscription receipt whose ReceiptId and PurchaseData are
        /// both the purchase token. If the stored user guid equals the empty-guid string, a new
        /// guid is generated and stored in Settings first.
        /// </summary>
        public TransactionReceipt CreateReceipt(InAppBillingProduct product, InAppBillingPurchase purchase)
        {
            var userGuid = Settings.Current.UserGuid;
            if (userGuid == Guid.Empty.ToString())
            {
                userGuid = Guid.NewGuid().ToString();
                Settings.Current.UserGuid = userGuid.ToString();
            }

            var data = purchase.PurchaseToken;
            var receipt = new TransactionReceipt
            {
                IsSaved = false,
                ProductId = product.ProductId,
                PurchaseDate = purchase.TransactionDateUtc.ToUniversalTime(),
                Description = product.Description,
                FormattedPrice = product.LocalizedPrice,
                Price = product.GetPrice(),
                ReceiptId = purchase.PurchaseToken,
                TransactionId = purchase.Id,
                UserId = Settings.Current.UserId,
                IsValid = null,
                IsValidated = false,
                PurchaseData = data,
                PurchaseType = TransactionType.Subscription,
                UserGuid = userGuid
            };
            // Example: for an old purchase whose calculated expiry is already past, the expiry
            // becomes one month from now instead, so a new receipt never starts out expired.
            receipt.ExpirationDate = TransactionReceipt.CalculateExpiryDate(product.ProductId, receipt.PurchaseDate);
            if (receipt.ExpirationDate < DateTime.Now.ToUniversalTime())
            {
                receipt.ExpirationDate = DateTime.Now.AddMonths(1);
            }
            return receipt;
        }

        /// <summary>
        /// Returns null when products were never fetched or the id is not among them.
        /// </summary>
        public InAppBillingProduct GetProduct(string productId)
        {
            return AllProducts?.Find(item => item.ProductId == productId);
        }

        /// <summary>
        /// Searches only the filtered AvailableProducts, which is empty while the user is ad-free,
        /// so it returns null for every id in that case.
        /// </summary>
        public InAppBillingProduct GetAvailableProduct(string productId)
        {
            return AvailableProducts?.Find(item => item.ProductId == productId);
        }


        /// <summary>
        /// Fallback used when the store reported no purchases. The first receipt with an ad-free
        /// product id that is valid, or not yet validated, and not expired marks the user as
        /// ad-free and becomes the single entry in PurchasedProducts.
        /// </summary>
        public void SetPurchasedProductsFromTransactions()
        {
            var adFreeReceipt = TransactionManager.Current.Receipts.Find(item =>
            {
                if (item.ProductId.Contains("com.drugs.app.adfree."))
                {
                    // A null IsValid means validation is still pending, and it counts as valid
                    // here.
                    if (!item.IsValid.HasValue || item.IsValid.Value)
                    {
                        return item.ExpirationDate > DateTime.Now.ToUniversalTime();
                    }
                }
                return false;
            });
            if (adFreeReceipt != null && PurchasedProducts.Count == 0)
            {
                PurchasedProducts.Add(new InAppBillingPurchase
                {
                    ProductId = adFreeReceipt.ProductId,
                    Id = adFreeReceipt.TransactionId,
                    TransactionDateUtc = adFreeReceipt.PurchaseDate
                });
                // Clears the cache so the next read rebuilds it; because IsAdFree is set just
                // below, that rebuild returns an empty list.
                AvailableProducts = null;
                Settings.Current.IsAdFree = true;
                Settings.Current.AdFreeExpiration = adFreeReceipt.ExpirationDate;
                Settings.Current.AdFreeProductId = adFreeReceipt.ProductId;
            }
        }

        private void TransactionRestored(object sender, EventArgs e)
        {
            RestoreFromTransactions();
        }

        /// <summary>
        /// Adds one purchase built from the first saved receipt not marked invalid, but only when
        /// Settings already says ad-free, PurchasedProducts is empty and receipts exist. Unlike
        /// SetPurchasedProductsFromTransactions, it checks neither the product id nor the expiry,
        /// and it leaves Settings alone.
        /// </summary>
        public void RestoreFromTransactions()
        {
            if (Settings.Current.IsAdFree && PurchasedProducts.Count <= 0 && TransactionManager.Current.Receipts.Count > 0)
            {
                foreach (var receipt in TransactionManager.Current.Receipts)
                {
                    if (receipt.IsSaved && receipt.IsValid != false)
                    {
                        PurchasedProducts.Add(new InAppBillingPurchase
                        {
                            ProductId = receipt.ProductId,
                            Id = receipt.TransactionId,
                            TransactionDateUtc = receipt.PurchaseDate
                        });
                        break;
                    }
                }

            }
        }

        #region properties

        /// <summary>
        /// Builds a new array on each read; these are the ids requested from the store and the ones
        /// BeautifyProducts names.
        /// </summary>
        public string[] SubscriptionProductIds
        {
            get
            {
                return new string[]
                {
                    "com.drugs.app.adfree.subscription.duration1year",
                    "com.drugs.app.adfree.subscription.duration3month",
                    "com.drugs.app.adfree.subscription.duration1year.0099"
                };
            }
        }

        /// <summary>
        /// Set by FetchAllProductsAsync and by OnReceivedValidProducts; once it is true,
        /// FetchAllProductsAsync does nothing.
        /// </summary>
        public bool HasReceivedProducts { get; set; }
        public bool HasReceivedPurchases { get; set; }
        public List<InAppBillingProduct> AllProducts { get; set; }
        public List<InAppBillingPurchase> PurchasedProducts { get; set; }
        /// <summary>
        /// Lazily filters AllProducts down to the ids listed in the app configuration. The list is
        /// empty when products were never fetched or the user is ad-free. Setting it to null, as
        /// purchases do, makes the filter run again on the next read.
        /// </summary>
        public List<InAppBillingProduct> AvailableProducts
        {
            get
            {
                if (_availableProducts == null)
                {
                    // The configuration is read before the checks below, so it has to be loaded
                    // even when the list ends up empty.
                    var productIds = ConfigurationManager.Current.Config.AppProducts;
                    _availableProducts = new List<InAppBillingProduct>();
                    if (AllProducts != null && !Settings.Current.IsAdFree)
                    {
                        foreach (var product in AllProducts)
                        {
                            if (productIds.Contains(product.ProductId))
                            {
                                _availableProducts.Add(product);
                            }
                        }
                    }
                }
                return _availableProducts;
            }
            set
            {
                _availableProducts = value;
            }
        }

        #endregion

        #region notifications

        public event EventHandler ReceivedValidProducts;
        public event EventHandler ReceivedValidPurchases;
        public event EventHandler<ProductPurchaseEventArgs> ProductPurchased;
        public event EventHandler PurchaseFailed;
        public event EventHandler PurchaseDeferred;
        public event EventHandler PurchaseUserCanceled;
        public event EventHandler InAppProductRestored;
        /// <summary>
        /// Also sets HasReceivedProducts, so raising this event marks the product fetch as done.
        /// </summary>
        public void OnReceivedValidProducts(EventArgs e)
        {
            HasReceivedProducts = true;
            if (ReceivedValidProducts == null) return;
            ReceivedValidProducts(this, e);
        }

        public void OnReceivedValidPurchasedProducts(EventArgs e)
        {
            HasReceivedPurchases = true;
            if (ReceivedValidPurchases == null) return;
            ReceivedValidPurchases(this, e);
        }

        /// <summary>
        /// Updates state before notifying, so handlers already see the new purchase and a cleared
        /// AvailableProducts cache.
        /// </summary>
        public void OnProductPurchased(ProductPurchaseEventArgs e)
        {
            PurchasedProducts.Add(e.Purchase);
            AvailableProducts = null;
            if (ProductPurchased == null) return;
            ProductPurchased(this, e);
        }

        public void OnPurchaseFailed(EventArgs e)
        {
            if (PurchaseFailed == null) return;
            PurchaseFailed(this, e);
        }

        public void OnPurchaseDeferred(EventArgs e)
        {
            if (PurchaseDeferred == null) return;
            PurchaseDeferred(this, e);
        }

        public void OnPurchaseUserCanceled(EventArgs e)
        {
            if (PurchaseUserCanceled == null) return;
            PurchaseUserCanceled(this, e);
        }

        public void OnInAppProductRestored(EventArgs e)
        {
            if (InAppProductRestored == null) return;
            InAppProductRestored(this, e);
        }

        #endregion

        #region cleanup

        /// <summary>
        /// Follows the dispose pattern; the overridable Dispose(bool) has an empty body here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion cleanup
    }

    /// <summary>
    /// Carries the store product and the completed purchase to ProductPurchased handlers.
    /// </summary>
    public class ProductPurchaseEventArgs : EventArgs
    {
        public InAppBillingProduct Product { get; set; }
        public InAppBillingPurchase Purchase { get; set; }
    }
}
