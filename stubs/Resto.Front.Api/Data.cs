// Stand-in for the POS host's plug-in API: the order, payment and dialog types that the plug-in
// reads, written from its calls.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.View;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType
    {
        DISH,
        MODIFIER
    }

    public interface IProduct
    {
        string Name { get; }
        ProductType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
    }

    public interface IOrderItem
    {
        decimal Amount { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Price { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentItem
    {
    }

    /// <summary>
    /// The host keeps the rollback data with the payment and hands it back on a refund.
    /// </summary>
    public interface IPaymentDataContext
    {
        string GetRollbackData();
        void SetRollbackData(string data);
    }
}

namespace Resto.Front.Api.Data.View
{
    public class InputDialogResult
    {
    }

    public class CardInputDialogResult : InputDialogResult
    {
        public string Track2 { get; set; }
    }

    public class BarcodeInputDialogResult : InputDialogResult
    {
        public string Barcode { get; set; }
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnableCardSlider { get; set; }
        public bool EnableBarcode { get; set; }
        public string TabTitleBarcode { get; set; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>
        /// Returns null when the cashier cancels the dialog.
        /// </summary>
        InputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
    }
}
