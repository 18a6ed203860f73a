/*
 * Extension helpers that convert billing data into app values: a decimal price, a purchase date
 * and the start of the current subscription period.
 */
using System;
using EltaTo.Helpers;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;

namespace EltaTo.Droid.Extensions
{
    public static class PurchaseExtension
    {
        /// <summary>
        /// The product's price as a number; the store gives it in millionths.
        /// </summary>
        public static decimal GetPrice (this InAppBillingProduct product)
        {
            return product.MicrosPrice / 1000000m;
        }

        public static DateTime PurchaseDate (this InAppBillingPurchase purchase)
        {
            return Constants.EPOCH.AddMilliseconds (purchase.TransactionDateUtc.Ticks).ToUniversalTime ();
        }

        /// <summary>
        /// Steps from the transaction date by the product's period while the step is before now,
        /// and returns the last step reached. Example: a three-month plan bought at month 0 and
        /// checked in month 4 records months 0 and 3, stops at month 6, and returns month 3. An
        /// unknown id, or a transaction not before now, returns the transaction date.
        /// </summary>
        public static DateTime PurchaseRenewalDate (this InAppBillingPurchase purchase)
        {
            var trDate = purchase.TransactionDateUtc;
            var renewalDate = trDate;
            var now = DateTime.Now;

            switch (purchase.ProductId) {
            case "com.drugs.app.adfree.subscription.duration3month":
                while (trDate < now) {
                    renewalDate = trDate;
                    trDate = trDate.AddMonths (3);
                }
                break;

            case "com.drugs.app.adfree.subscription.duration1year":
            case "com.drugs.app.adfree.subscription.duration1year.0099":
                while (trDate < now) {
                    renewalDate = trDate;
                    trDate = trDate.AddYears (1);
                }
                break;
            case "com.drugs.app.adfree.subscription.duration1week":
                while (trDate < now) {
                    renewalDate = trDate;
                    trDate = trDate.AddDays (7);
                }
                break;
            }

            return renewalDate;
        }
    }
}
