using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EltaTo.DataLayer;
using EltaTo.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace EltaTo.Models
{
    /// <summary>
    /// A store purchase as it is kept on the device (a SQLite row) and sent to and restored from
    /// the transaction API (JSON). IsValid stays null until the server has validated it.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Preserve(AllMembers = true)]
    public class TransactionReceipt : IBusinessEntity
    {
        public enum OSType { Unknown = 0, iOS = 1, Android = 2 }

        public enum TransactionType { Unknown = 0, Subscription = 1 }

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("receiptId")]
        public string ReceiptId { get; set; }

        [JsonProperty("purchaseData")]
        public string PurchaseData { get; set; }

        [JsonProperty("productId")]
        public string ProductId { get; set; }

        [JsonProperty("purchaseType")]
        public TransactionType PurchaseType { get; set; }

        [JsonProperty("purchaseDate")]
        public DateTime PurchaseDate { get; set; }

        [JsonProperty("expirationDate")]
        public DateTime ExpirationDate { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("formattedPrice")]
        public string FormattedPrice { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("userId")]
        public int? UserId { get; set; }

        [JsonProperty("userGuid")]
        public string UserGuid { get; set; }

        [JsonProperty("isValid")]
        public bool? IsValid { get; set; }

        public bool IsValidated { get; set; }

        public bool IsSaved { get; set; }

        /// <summary>
        /// The end of the period a product id names: "...duration1week" adds 7 days,
        /// "...duration3month" 3 months and "...duration1year" (with any suffix) a year. Any other
        /// product gives the start date itself.
        /// </summary>
        public static DateTime CalculateExpiryDate(string productId, DateTime startDate)
        {
            var period = Period(productId);
            return period.Days > 0 ? startDate.AddDays(period.Days) : startDate.AddMonths(period.Months);
        }

        /// <summary>
        /// The start of the period that ends at the expiry date; the reverse of CalculateExpiryDate.
        /// </summary>
        public static DateTime CalculateStartDate(string productId, DateTime expiryDate)
        {
            var period = Period(productId);
            return period.Days > 0 ? expiryDate.AddDays(-period.Days) : expiryDate.AddMonths(-period.Months);
        }

        private static (int Days, int Months) Period(string productId)
        {
            productId = productId ?? "";
            if (productId.Contains("duration1week")) return (7, 0);
            if (productId.Contains("duration3month")) return (0, 3);
            if (productId.Contains("duration1year")) return (0, 12);
            return (0, 0);
        }

        public static Task<List<TransactionReceipt>> GetAsync() => LanritroDatabaseAsync.Current.GetItems<TransactionReceipt>();

        public static AsyncTableQuery<TransactionReceipt> AsAsyncQueryable() => LanritroDatabaseAsync.Current.AsQueryable<TransactionReceipt>();

        public Task<int> SaveAsync() => LanritroDatabaseAsync.Current.SaveItem(this);
    }
}
