/*
 * Wraps Unity IAP for three consumable coin packs and one non-consumable no-ads product. A single
 * instance persists across scenes, and the store controller is kept in static fields. Purchases go
 * through BuyProductID and only start once the store is initialized. The store then reports
 * results to ProcessPurchase, which grants coins or removes ads by matching the product ID.
 * OnInitialized turns ads off when a no-ads receipt already exists.
 */
using System;
using UnityEngine;
using UnityEngine.Purchasing;

public class IAPManager : MonoBehaviour, IStoreListener
{
    public static IAPManager instance;

    /// <summary>
    /// Static, so initialization survives duplicate instances being destroyed; IsInitialized
    /// requires both this and the extension provider.
    /// </summary>
    private static IStoreController m_StoreController;
    private static IExtensionProvider m_StoreExtensionProvider;

    public static string coinPackSmall_Consumable = "com.taldalia.fuse5.coinpack_small";
    public static string coinPackMedium_Consumable = "com.taldalia.fuse5.coinpack_medium";
    public static string coinPackLarge_Consumable = "com.taldalia.fuse5.coinpack_large";
    public static string noAds_NonConsumable = "com.taldalia.fuse5.noads";

    void Awake()
    {
        // The first instance persists across scene loads; any later one destroys itself and
        // returns before initializing.
        if (instance == null)
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }

        else if (instance != this)
        {
            Destroy(gameObject);
            return;
        }

        if (m_StoreController == null)
        {
            InitializePurchasing();
        }
    }

    public void InitializePurchasing()
    {
        if (IsInitialized()) { return; }

        var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());

        builder.AddProduct(coinPackSmall_Consumable, ProductType.Consumable);
        builder.AddProduct(coinPackMedium_Consumable, ProductType.Consumable);
        builder.AddProduct(coinPackLarge_Consumable, ProductType.Consumable);
        builder.AddProduct(noAds_NonConsumable, ProductType.NonConsumable);

        // Initialization is asynchronous; the outcome arrives through OnInitialized or
        // OnInitializeFailed.
        UnityPurchasing.Initialize(this, builder);
    }


    private bool IsInitialized()
    {
        return m_StoreController != null && m_StoreExtensionProvider != null;
    }

    public void BuySmallCoinPack()
    {
        BuyProductID(coinPackSmall_Consumable);
    }

    public void BuyMediumCoinPack()
    {
        BuyProductID(coinPackMedium_Consumable);
    }

    public void BuyLargeCoinPack()
    {
        BuyProductID(coinPackLarge_Consumable);
    }

    public void BuyNoAds()
    {
        BuyProductID(noAds_NonConsumable);
    }

    void BuyProductID(string productId)
    {
        if (IsInitialized())
        {
            Product product = m_StoreController.products.WithID(productId);

            // A purchase starts only for a known product the store marks available; the result
            // comes back through ProcessPurchase or OnPurchaseFailed.
            if (product != null && product.availableToPurchase)
            {
                m_StoreController.InitiatePurchase(product);
            }
            else
            {

            }
        }

        else
        {

        }
    }

    public void RestorePurchases()
    {
        if (!IsInitialized())
        {
            MenuController.instance.OpenPopupFailure();
            return;
        }

        // Restoring runs only on iPhone and macOS players, through the Apple store extension.
        if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.OSXPlayer)
        {
            var apple = m_StoreExtensionProvider.GetExtension<IAppleExtensions>();
            apple.RestoreTransactions((result) => { });
        }

        else { }
    }

    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        m_StoreController = controller;
        m_StoreExtensionProvider = extensions;

        // A receipt on the no-ads product turns ads off and saves player info at every successful
        // initialization.
        if (CheckPurchase(noAds_NonConsumable))
        {
            BoardController.instance.showAds = false;
            SaveLoadManager.SetPlayerInfo();
        }
    }

    public void OnInitializeFailed(InitializationFailureReason error) { }

    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args)
    {

        // Ordinal comparison requires an exact, case-sensitive match of the product ID.
        if (String.Equals(args.purchasedProduct.definition.id, coinPackSmall_Consumable, StringComparison.Ordinal))
        {
            BoardController.instance.LoadSmallCoinPack();
            MenuController.instance.OpenPopupSuccess();
        }

        else if (String.Equals(args.purchasedProduct.definition.id, coinPackMedium_Consumable, StringComparison.Ordinal))
        {
            BoardController.instance.LoadMediumCoinPack();
            MenuController.instance.OpenPopupSuccess();
        }

        else if(String.Equals(args.purchasedProduct.definition.id, coinPackLarge_Consumable, StringComparison.Ordinal))
        {
            BoardController.instance.LoadLargeCoinPack();
            MenuController.instance.OpenPopupSuccess();
        }

        else if (String.Equals(args.purchasedProduct.definition.id, noAds_NonConsumable, StringComparison.Ordinal))
        {
            BoardController.instance.showAds = false;
            SaveLoadManager.SetPlayerInfo();
            AdManager.instance.RemoveAds();

            MenuController.instance.OpenPopupSuccess();
        }

        else
        {
            MenuController.instance.OpenPopupFailure();
        }

        // Returning Complete tells the store the purchase is finished, so it is not delivered
        // again, even when the ID matched nothing.
        return PurchaseProcessingResult.Complete;
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
    {
        MenuController.instance.OpenPopupFailure();
    }

    public string GetProductPrice(string productID)
    {
        if (IsInitialized())
        {
            // The ISO currency code is joined directly to the price, e.g. "USD" and 0.99 give
            // "USD0.99"; the method returns null before initialization.
            string localizedPrice = m_StoreController.products.WithID(productID).metadata.isoCurrencyCode + m_StoreController.products.WithID(productID).metadata.localizedPrice.ToString();
            return localizedPrice;
        }

        return null;
    }

    public bool CheckPurchase(string productID)
    {
        if (IsInitialized())
        {
           // Reports whether the store holds a receipt for the product; returns false before
           // initialization.
           return m_StoreController.products.WithID(productID).hasReceipt;
        }

        return false;
    }
}
