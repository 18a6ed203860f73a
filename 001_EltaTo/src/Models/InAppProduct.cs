/*
 * Wraps the plugin's product record, adds the purchase made for it, and derives a product kind
 * from substrings of its id. Name and Description write through to the wrapped record; the other
 * members only read from it.
 */
using System;
using Plugin.InAppBilling.Abstractions;


namespace EltaTo.Models
{
	public class InAppProduct
	{
		public InAppProduct (InAppBillingProduct product)
		{
			Product = product;
		}

		public InAppBillingPurchase Purchase { get; set; }
		public InAppBillingProduct Product { get; set; }

		public string Name
		{
			get {return Product.Name;}
			set {Product.Name = value;}
		}
		public string Description
		{
			get {return Product.Description;}
			set {Product.Description = value;}
		}
		public string ProductId
		{
			get {return Product.ProductId;}
		}
		public string LocalizedPrice
		{
			get {return Product.LocalizedPrice;}
		}
		public string CurrencyCode
		{
			get {return Product.CurrencyCode;}
		}
		public long MicrosPrice
		{
			get {return Product.MicrosPrice;}
		}
		public long MicrosIntroductoryPrice
		{
			get { return Product.MicrosIntroductoryPrice;}
		}
		public bool HasIntroductoryPrice
		{
			get {return Product.HasIntroductoryPrice;}
		}

		public enum TypeOfProduct
		{
			Subscription = 1,
			NonRenewingSubscription = 2,
			Consumable = 3,
			Unknown = 4
		};

		private TypeOfProduct? _productType;

		/// <summary>
		/// Worked out once from the id and cached. Example: "app.pack.consumable" contains
		/// ".consumable" and no subscription marker, so it is Consumable. Ids that match no marker
		/// are Unknown.
		/// </summary>
		public TypeOfProduct ProductType
		{
			get
			{
				if (!_productType.HasValue) {
					if(ProductId.Contains(".nonrenewingsubscription"))
						_productType = TypeOfProduct.NonRenewingSubscription;
					else if (ProductId.Contains(".subscription"))
						_productType = TypeOfProduct.Subscription;
					else if (ProductId.Contains (".consumable"))
						_productType = TypeOfProduct.Consumable;
					else
						_productType = TypeOfProduct.Unknown;
				} 
				return _productType.Value;

			}
		}

		/// <summary>
		/// Converts micro-units to a decimal amount; 1990000 micros gives 1.99.
		/// </summary>
		public decimal Price { 
			get {
				return (decimal)MicrosPrice / 1000000; 			
			}
		}

		/// <summary>
		/// Consumable and Unknown products both map to TransactionType.Unknown.
		/// </summary>
		public TransactionReceipt.TransactionType PurchaseType {
			get {
				if (this.Is (TypeOfProduct.NonRenewingSubscription))
					return TransactionReceipt.TransactionType.SubscriptionNonRenewable;
				else if (this.Is (TypeOfProduct.Subscription))
					return TransactionReceipt.TransactionType.SubscriptionAutoRenewable;
				return TransactionReceipt.TransactionType.Unknown;
			}
		}
		public bool Is(TypeOfProduct productType)
		{
			return productType == this.ProductType;
		}

		/// <summary>
		/// True exactly when a Purchase has been set, whether by the store or built from a receipt
		/// or from Settings.
		/// </summary>
		public bool Purchased {
			get {
				return Purchase != null ? true : false;
			}
		}

		public string SignedData { get; set; }
		public string Signature { get; set; }
	}

}
