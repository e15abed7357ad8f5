// Stand-in for Unity's purchasing package (a billing service, not rebuilt): the types that
// IAPManager.cs uses and a store that takes no payment. Every purchase answers unpaid; only a test's
// own call sets StandInStore.approvePurchases, after which a purchase reaches ProcessPurchase and a
// non-consumable gets its receipt. Prices come from StandInStore.prices, which the host fills as a
// store's console would.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    public enum ProductType
    {
        Consumable,
        NonConsumable
    }

    public enum PurchaseProcessingResult
    {
        Complete
    }

    public enum PurchaseFailureReason
    {
        PaymentDeclined
    }

    public enum InitializationFailureReason
    {
        PurchasingUnavailable
    }

    public interface IPurchasingModule
    {
    }

    public class StandardPurchasingModule : IPurchasingModule
    {
        public static StandardPurchasingModule Instance()
        {
            return new StandardPurchasingModule();
        }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<Product> products = new List<Product>();

        public static ConfigurationBuilder Instance(IPurchasingModule module)
        {
            return new ConfigurationBuilder();
        }

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            products.Add(new Product { definition = new ProductDefinition { id = id, type = type }, availableToPurchase = true });
            return this;
        }
    }

    public class ProductDefinition
    {
        public string id;
        public ProductType type;
    }

    public class ProductMetadata
    {
        public string isoCurrencyCode = "";
        public decimal localizedPrice;
    }

    public class Product
    {
        public ProductDefinition definition;
        public bool availableToPurchase;
        public bool hasReceipt;

        public ProductMetadata metadata
        {
            // A product with no entry in prices gets a metadata with price 0 and an empty currency
            // code. Unity takes the metadata from the store.
            get { return StandInStore.prices.TryGetValue(definition.id, out ProductMetadata price) ? price : new ProductMetadata(); }
        }
    }

    public class ProductCollection
    {
        internal List<Product> all;

        public Product WithID(string id)
        {
            return all.FirstOrDefault(p => p.definition.id == id);
        }
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct;
    }

    public interface IStoreController
    {
        ProductCollection products { get; }

        void InitiatePurchase(Product product);
    }

    public interface IStoreExtension
    {
    }

    public interface IAppleExtensions : IStoreExtension
    {
        void RestoreTransactions(Action<bool> callback);
    }

    public interface IExtensionProvider
    {
        T GetExtension<T>() where T : IStoreExtension;
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);

        void OnInitializeFailed(InitializationFailureReason error);

        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args);

        void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason);
    }

    public static class UnityPurchasing
    {
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            StandInStore store = new StandInStore(listener, builder.products);
            // OnInitialized is called at once, inside Initialize, and OnInitializeFailed is never
            // called. Unity's Initialize returns first and reports later, once the store has
            // answered.
            listener.OnInitialized(store, store);
        }
    }

    public class StandInStore : IStoreController, IExtensionProvider, IAppleExtensions
    {
        /// <summary>
        /// Off unless a test's own call switches it on.
        /// </summary>
        public static bool approvePurchases;

        public static readonly Dictionary<string, ProductMetadata> prices = new Dictionary<string, ProductMetadata>();

        private readonly IStoreListener listener;

        internal StandInStore(IStoreListener listener, List<Product> products)
        {
            this.listener = listener;
            this.products = new ProductCollection { all = products };
        }

        public ProductCollection products { get; private set; }

        public void InitiatePurchase(Product product)
        {
            // Unless approvePurchases is set, every purchase fails at once with PaymentDeclined.
            // Unity instead hands the purchase to the platform's store to take payment.
            if (!approvePurchases)
            {
                listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
                return;
            }

            if (product.definition.type == ProductType.NonConsumable)
            {
                product.hasReceipt = true;
            }

            listener.ProcessPurchase(new PurchaseEventArgs { purchasedProduct = product });
        }

        public T GetExtension<T>() where T : IStoreExtension
        {
            return (T)(object)this;
        }

        /// <summary>
        /// Hands each non-consumable that has a receipt to the listener again.
        /// </summary>
        public void RestoreTransactions(Action<bool> callback)
        {
            foreach (Product product in products.all.Where(p => p.hasReceipt))
            {
                listener.ProcessPurchase(new PurchaseEventArgs { purchasedProduct = product });
            }

            callback(true);
        }
    }
}
