/*
 * Sets up in-app purchasing through one lazily created instance: InitializeAsync registers the
 * subscription product ids to query, then initializes the transaction manager for the Play Store.
 */
using System.Threading.Tasks;
using EltaTo.Extensions;
using EltaTo.Helpers;
using EltaTo.Interfaces;
using EltaTo.Managers;
using EltaTo.Models;
using Plugin.InAppBilling;

namespace EltaTo.Droid.Models
{
    public class PurchaseManager : System.IDisposable
    {
        static PurchaseManager _purchaseManager;

        PurchaseManager()
        {
        }

        public static PurchaseManager Current
        {
            // The private constructor leaves this getter as the only way to get an instance, which
            // is made on first access.
            get { return _purchaseManager ?? (_purchaseManager = new PurchaseManager()); }
        }

        public async Task InitializeAsync()
        {
            var ids = new string[] {
                "com.drugs.app.adfree.subscription.duration1year",
                "com.drugs.app.adfree.subscription.duration3month",
                "com.drugs.app.adfree.subscription.duration1year.0099"
            };

            // ConfigureAwait(false) lets the rest of this method continue off the caller's
            // synchronization context.
            await InAppPurchaseManager.Current.SetQueryProductIds(ids, null).ConfigureAwait (false);
            await TransactionManager.Current.Initialize(EltaTo.Models.TransactionReceipt.OSType.AndroidPlayStore).ConfigureAwait (false);
        }

        public void Dispose()
        {
            Dispose (true);
        }

        protected virtual void Dispose (bool disposing)
        {
        }
    }
}
