// Stand-in for the app store's billing service (not to be had here): it initializes, and every purchase
// answers unpaid. Only a test's own call to SetPaidForTest may make purchases paid.
using System;
using UnityEngine;

namespace Billing
{
    public static class BillingStore
    {
        static bool paid;

        public static void Initialize(Action<bool> onInitialized) => Runtime.Later(() => onInitialized(true));

        public static void Purchase(string productId, Action<bool> onPurchased) => Runtime.Later(() => onPurchased(paid));

        public static void SetPaidForTest(bool value) => paid = value;
    }
}
