// Stand-in for the POS host's side: plain objects that the example and the tests hand to the
// plug-in (an order, a dialog answer, rollback data storage, a console log, the operations).
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.Host
{
    public class ConsoleLog : ILog
    {
        public void Info(string message) => Console.WriteLine("INFO  " + message);
        public void Error(string message) => Console.WriteLine("ERROR " + message);
    }

    public class OperationService : IOperationService
    {
        public List<IOrder> Orders { get; } = new List<IOrder>();
        public List<IPaymentProcessor> PaymentSystems { get; } = new List<IPaymentProcessor>();

        public IOrder GetOrderById(Guid orderId) => Orders.Single(o => o.Id == orderId);

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            PaymentSystems.Add(paymentProcessor);
            return new Registration(() => PaymentSystems.Remove(paymentProcessor));
        }

        private class Registration : IDisposable
        {
            private readonly Action release;
            public Registration(Action release) => this.release = release;
            public void Dispose() => release();
        }
    }

    /// <summary>
    /// Answers every input dialog with Result; null stands for a cancelled dialog.
    /// </summary>
    public class ViewManager : IViewManager
    {
        public InputDialogResult Result { get; set; }

        public InputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings) => Result;
    }

    public class PaymentDataContext : IPaymentDataContext
    {
        public string RollbackData { get; set; }
        public string GetRollbackData() => RollbackData;
        public void SetRollbackData(string data) => RollbackData = data;
    }

    public class Product : IProduct
    {
        public string Name { get; set; }
        public ProductType Type { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public decimal ResultSum { get; set; }
        public IReadOnlyList<IOrderItem> Items { get; set; } = new IOrderItem[0];
    }

    public class ModifierItem : IOrderModifierItem
    {
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public bool Deleted { get; set; }
    }

    public class ProductItem : IOrderProductItem
    {
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public bool Deleted { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new IOrderModifierItem[0];
    }

    public class CompoundItemComponent : IOrderCompoundItemComponent
    {
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public IReadOnlyList<IOrderModifierItem> Modifiers { get; set; } = new IOrderModifierItem[0];
    }

    public class CompoundItem : IOrderCompoundItem
    {
        public decimal Amount { get; set; }
        public bool Deleted { get; set; }
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; set; } = new IOrderModifierItem[0];
    }
}
