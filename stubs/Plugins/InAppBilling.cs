// Stand-in for Plugin.InAppBilling, a billing stand-in. Products come from its own catalogue
// (billing-catalogue.json); it answers unpaid: GetPurchasesAsync is empty and PurchaseAsync makes
// no purchase, unless a test's own call sets one through SetPurchase.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Plugin.InAppBilling
{
    using Plugin.InAppBilling.Abstractions;

    public enum ItemType { InAppPurchase, Subscription }

    public enum PurchaseError
    {
        BillingUnavailable, DeveloperError, ItemUnavailable, GeneralError, UserCancelled,
        AppStoreUnavailable, PaymentNotAllowed, PaymentInvalid, InvalidProduct, ProductRequestFailed
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string LocalizedPrice { get; set; }
        public long MicrosPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public DateTime TransactionDateUtc { get; set; }
        public string PurchaseToken { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error) : base(error.ToString()) { PurchaseError = error; }
        public PurchaseError PurchaseError { get; }
    }

    public static class CrossInAppBilling
    {
        public static InAppBillingStandIn Current { get; } = new InAppBillingStandIn();
    }
}

namespace Plugin.InAppBilling.Abstractions
{
    public class InAppBillingStandIn
    {
        readonly List<InAppBillingPurchase> _purchases = new List<InAppBillingPurchase>();
        InAppBillingPurchase _nextPurchase;

        /// <summary>Test hook: the next PurchaseAsync of this product succeeds and stays owned.</summary>
        public void SetPurchase(InAppBillingPurchase purchase) => _nextPurchase = purchase;

        public Task<bool> ConnectAsync() => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        /// <summary>
        /// The item type is ignored, and products come from billing-catalogue.json beside the
        /// program rather than from the store. Ids that are not in the file are left out.
        /// </summary>
        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "billing-catalogue.json");
            var catalogue = JsonConvert.DeserializeObject<List<InAppBillingProduct>>(File.ReadAllText(path));
            return Task.FromResult(catalogue.Where(p => productIds.Contains(p.ProductId)));
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
            => Task.FromResult<IEnumerable<InAppBillingPurchase>>(_purchases.ToList());

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType)
        {
            var purchase = _nextPurchase != null && _nextPurchase.ProductId == productId ? _nextPurchase : null;
            _nextPurchase = null;
            if (purchase != null) _purchases.Add(purchase);
            return Task.FromResult(purchase);
        }

        public Task<bool> FinalizePurchaseAsync(params string[] purchaseTokens) => Task.FromResult(true);
    }
}
