/*
 * Builds the upgrade screen's list. ResetProducts rebuilds AllUpgrades from the purchase manager's
 * product lists, and GetView turns each entry into a header, a plain row or a product row with an
 * action button. Buy buttons store their row position in a tag. Upgrade_Click reads it back to
 * either start a purchase through the owning activity or, for the restore row, restore
 * transactions and rebuild the list. Count is zero until ResetProducts has run. Destroy unhooks
 * and disposes every recorded buy button and releases the activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;
using EltaTo.Analytics;
using EltaTo.Droid.Extensions;
using EltaTo.Droid.Managers;
using EltaTo.Managers;
using EltaTo.Models;
using Plugin.InAppBilling;

namespace EltaTo.Droid.Models
{
    /// <summary>
    /// One row of the upgrade list, whose flags decide its layout and button. IsHeader selects a
    /// header cell, IsUpgrade shows the button and enables the row, and IsNonProduct marks rows
    /// that are not store products. The restore row is the one entry with both IsNonProduct and
    /// IsUpgrade set.
    /// </summary>
    public class UpgradeItem
    {
        public string Title { set; get; }
        public string Description { set; get; }
        public decimal Cost { set; get; }
        public string FormattedCost { set; get; }
        public bool IsExpired { set; get; }
        /// <summary>
        /// Set only for purchased subscriptions; available products leave it null.
        /// </summary>
        public DateTime? DateExpires { set; get; }
        public bool IsHeader { set; get; }
        public bool IsSummary { set; get; }

        public bool IsUpgrade { set; get; }

        public bool IsNonProduct { set; get; }

        // The product id for upgrade purchases
        public String ProductId { set; get; }
    }

    public class UpgradeSource : BaseAdapter<UpgradeItem>
    {
        private const int TYPE_SECTION_HEADER_BASIC = 0;
        private const int TYPE_SECTION_HEADER = 1;
        private const int TYPE_SECTION_UPGRADE = 2;

        private UpgradeActivity _upgradeActivity;
        /// <summary>
        /// Every buy button inflated by GetView is recorded here so Destroy can detach
        /// Upgrade_Click and dispose it.
        /// </summary>
        private List<Button> _buttons = new List<Button>();

        public UpgradeSource(UpgradeActivity upgradeActivity)
        {
            _upgradeActivity = upgradeActivity;
        }

        public List<UpgradeItem> AllUpgrades { get; set; }

        public void ResetProducts()
        {
            AllUpgrades = new List<UpgradeItem>();
            AllUpgrades.Add(new UpgradeItem { Title = "UPGRADES", Description = "", IsHeader = true, IsNonProduct = true, IsUpgrade = false });

            var available = PurchaseManager.Current.AvailableProducts;
            var purchased = PurchaseManager.Current.PurchasedProducts;
            var products = PurchaseManager.Current.AllProducts;
            // Available products are offered only when nothing has been purchased. Once any
            // purchase exists, the upgrades section shows a single "None available" row instead.
            if (available != null && available.Count > 0 && (purchased == null || purchased.Count == 0))
            {
                foreach (var product in available)
                {
                    AllUpgrades.Add(new UpgradeItem
                    {
                        Title = product.Name,
                        Description = product.Description,
                        Cost = product.GetPrice(),
                        FormattedCost = product.LocalizedPrice,
                        IsNonProduct = false,
                        ProductId = product.ProductId,
                        DateExpires = null,
                        IsUpgrade = true
                    });
                }
            }
            else
            {
                // This row keeps IsUpgrade false, so it uses the product cell with its button
                // hidden and the row disabled.
                AllUpgrades.Add(new UpgradeItem { Title = "None available", Description = "", IsNonProduct = true });
            }

            AllUpgrades.Add(new UpgradeItem { Title = "SUBSCRIPTIONS", Description = "", IsHeader = true, IsNonProduct = true });
            // With one purchase the list is UPGRADES, None available, SUBSCRIPTIONS, the purchased
            // product, then the restore row. With no purchases and two available products it is
            // UPGRADES, both products, SUBSCRIPTIONS, then the restore row. Purchases whose
            // product lookup returns null are skipped.
            if (products != null && purchased != null && purchased.Count > 0)
            {
                foreach (var purchase in purchased)
                {
                    var product = PurchaseManager.Current.GetProduct(purchase.ProductId);
                    if (product != null)
                    {
                        DateTime purchaseDate = purchase.PurchaseRenewalDate();
                        // The expiry is derived from the product id and the renewal date and
                        // stored on the row.
                        var expiryDate = TransactionReceipt.CalculateExpiryDate(purchase.ProductId, purchaseDate);
                        AllUpgrades.Add(new UpgradeItem
                        {
                            Title = product.Name,
                            Description = product.Description,
                            Cost = product.GetPrice(),
                            FormattedCost = product.LocalizedPrice,
                            IsNonProduct = false,
                            ProductId = purchase.ProductId,
                            IsUpgrade = false,
                            DateExpires = expiryDate
                        });
                    }
                }
            }

            // Both flags set here make GetView label the button "Restore" and make Upgrade_Click
            // treat a tap as a restore request.
            AllUpgrades.Add(new UpgradeItem { Title = "Restore active purchases", Description = "Requires a medref.example account", IsHeader = false, IsNonProduct = true, IsUpgrade = true });
        }

        public override int Count => (AllUpgrades != null) ? AllUpgrades.Count : 0;

        public override int ViewTypeCount => 3;

        public override UpgradeItem this[int position] => (position < AllUpgrades.Count) ? AllUpgrades[position] : null;

        public override long GetItemId(int position) => position;

        public override int GetItemViewType(int position)
        {
            // Position 0 is matched before the item's flags, so the first entry uses the basic
            // layout even though it is flagged as a header.
            if (position == 0)
            {
                return TYPE_SECTION_HEADER_BASIC;
            }
            else return (this[position].IsHeader) ? TYPE_SECTION_HEADER : TYPE_SECTION_UPGRADE;
        }

        public override bool AreAllItemsEnabled() => false;

        public override bool IsEnabled(int position)
        {
            var item = this[position];
            return (item != null) && item.IsUpgrade;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = convertView;
            var item = this[position];
            if (item == null)
            {
                return null;
            }
            var type = GetItemViewType(position);

            // Does not exist yet
            if (view == null)
            {
                LayoutInflater inflater = LayoutInflater.From(parent.Context);
                TextView title;
                // Header cells get only a title, while product cells also get a description and
                // buy button. The holder's unused fields stay null, which the binding below
                // checks.
                switch (type)
                {
                    case TYPE_SECTION_HEADER:
                        {
                            view = inflater.Inflate(Resource.Layout.CellUpgradeHeader, parent, false);
                            title = view.FindViewById<TextView>(Resource.Id.label);
                            view.Tag = new UpgradeViewHolder
                            {
                                Title = title
                            };
                            break;
                        }
                    case TYPE_SECTION_UPGRADE:
                        {
                            view = inflater.Inflate(Resource.Layout.CellProduct, parent, false);
                            title = view.FindViewById<TextView>(Resource.Id.title);
                            var description = view.FindViewById<TextView>(Resource.Id.description);
                            var buyButton = view.FindViewById<Button>(Resource.Id.btnBuy);
                            // Add to our list so we can dispose of it later.
                            _buttons.Add(buyButton);
                            buyButton.Click += Upgrade_Click;
                            view.Tag = new UpgradeViewHolder
                            {
                                Title = title,
                                Description = description,
                                ActionButton = buyButton
                            };
                            break;
                        }
                    default:
                        {
                            view = inflater.Inflate(Resource.Layout.CellUpgradeBasic, parent, false);
                            title = view.FindViewById<TextView>(Resource.Id.label);
                            view.Tag = new UpgradeViewHolder
                            {
                                Title = title
                            };
                            break;
                        }
                }
            }

            var holder = (UpgradeViewHolder)view.Tag;
            holder.Title.Text = item.Title;
            if (holder.Description != null)
            {
                holder.Description.Text = item.Description;
            }

            if (holder.ActionButton != null)
            {
                // Rows that are not upgrades, such as purchased subscriptions and the "None
                // available" row, hide the button. The other branch sets it visible explicitly
                // because a recycled cell may have hidden it.
                if (item.IsUpgrade == false)
                {
                    holder.ActionButton.Visibility = ViewStates.Gone;
                }
                else
                {
                    holder.ActionButton.Visibility = ViewStates.Visible;
                    if (item.IsNonProduct)
                    {
                        holder.ActionButton.Text = "Restore";
                    }
                    else
                    {
                        holder.ActionButton.Text = item.FormattedCost;
                    }

                    // The position is rewritten on each bind so a recycled button points at its
                    // current row.
                    holder.ActionButton.SetTag(Resource.Id.btnBuy, position);
                }
            }

            return view;
        }

        /// <summary>
        /// Store products start a purchase only when IsUpgrade is set. The restore row takes the
        /// restore path, and every other row does nothing.
        /// </summary>
        private async void Upgrade_Click(object sender, EventArgs e)
        {
            var position = (int)((Button)sender).GetTag(Resource.Id.btnBuy);
            var entry = this[position];
            if (entry != null)
            {
                if (!entry.IsNonProduct)
                {
                    if (entry.IsUpgrade == true)
                    {
                        await _upgradeActivity.PurchaseItem(entry.ProductId);
                    }
                }
                // Special item - Restore Products
                else if (entry.IsUpgrade == true)
                {
                    AnalyticsManager.TrackAppEvent(new AnalyticEvent(AnalyticEvent.Category.Upgrade_Restore));

                    _upgradeActivity.Loading(true);
                    // The device's Android id is the user id passed to the restore call.
                    string android_id = Android.Provider.Settings.Secure.GetString(
                    _upgradeActivity.ContentResolver, Android.Provider.Settings.Secure.AndroidId);

                    // ConfigureAwait(false) lets the continuation run off the UI thread. That is
                    // why both outcomes marshal back with RunOnUiThread before touching the list
                    // or the loading indicator.
                    if (await TransactionManager.Current.RestoreTransactionsFromUserId(android_id).ConfigureAwait(false))
                    {
                        _upgradeActivity.RunOnUiThread(() =>
                        {
                            // This updates prices of products.
                            PurchaseManager.Current.SetPurchasedProductsFromTransactions();
                            // Rebuilding after the purchased products are refreshed moves restored
                            // items into the subscriptions section. If purchases now exist, it
                            // also replaces the offered upgrades with "None available".
                            ResetProducts();
                            NotifyDataSetChanged();
                            _upgradeActivity.Loading(false);
                        });
                    }
                    else
                    {
                        // No account, stop circle.
                        _upgradeActivity.RunOnUiThread(() =>
                        {
                            _upgradeActivity.Loading(false);
                        });
                    }
                }
            }
        }

        public void Destroy()
        {
            // Each recorded button has its handler removed before disposal, and its slot is nulled
            // so a repeated Destroy skips it.
            for (int txt = 0; txt < _buttons.Count; txt++)
            {
                if (_buttons[txt] != null)
                {
                    _buttons[txt].Click -= Upgrade_Click;
                    _buttons[txt].Dispose();
                    _buttons[txt] = null;
                }
            }

            // After this, Count reports zero and the activity is no longer referenced.
            AllUpgrades = null;
            _upgradeActivity = null;
        }
    }

    public class UpgradeViewHolder : Java.Lang.Object
    {
        public TextView Title { set; get; }
        public TextView Description { set; get; }
        public TextView Value { set; get; }
        public Button ActionButton { set; get; }
    }
}
