// The start: does the POS host's part and no more. It loads the plug-in, then pays an order made
// from the command line and, with --refund, returns the payment.
// Usage: Example.exe <qr code> <name:price:amount>... [--refund]
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Host;
using System;
using System.Globalization;
using System.Linq;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Expects the QR code as the first argument; every later argument other than --refund is
        /// read as an order line.
        /// </summary>
        public static void Main(string[] args)
        {
            // The operations service and log are set on PluginContext before the plug-in is
            // constructed below, so they are already in place when it starts.
            var operations = new OperationService();
            PluginContext.Operations = operations;
            PluginContext.Log = new ConsoleLog();

            // The host's licence check has let the plug-in load by here.
            using (new Resto.Front.Api.WBPayPlugin.WBPayPlugin())
            {
                // Single throws unless exactly one payment system has been registered.
                var processor = operations.PaymentSystems.Single();
                // Each line is split on ':' into name, price and amount, parsed with the invariant
                // culture, so "Tea:2.5:2" gives price 2.5 and amount 2.
                var items = args.Skip(1).Where(a => a != "--refund").Select(a => a.Split(':')).Select(p => new ProductItem
                {
                    Product = new Product { Name = p[0], Type = ProductType.DISH },
                    Price = decimal.Parse(p[1], CultureInfo.InvariantCulture),
                    Amount = decimal.Parse(p[2], CultureInfo.InvariantCulture)
                }).ToArray();
                // ResultSum adds price times amount per line: "Tea:2.5:2" and "Bun:1:3" give 5 + 3
                // = 8.
                var order = new Order { Number = 1, Items = items, ResultSum = items.Sum(i => i.Price * i.Amount) };
                operations.Orders.Add(order);
                // The dialog result is preset, so a barcode prompt gets the QR code from the
                // command line.
                var viewManager = new ViewManager { Result = new BarcodeInputDialogResult { Barcode = args[0] } };
                var context = new PaymentDataContext();

                // Because of the short-circuiting &&, Pay runs only after CollectData succeeds,
                // and the refund runs only after Pay succeeds with --refund given.
                if (Run("CollectData", () => processor.CollectData(order.Id, Guid.Empty, null, null, viewManager, context))
                    && Run("Pay", () => processor.Pay(order.ResultSum, order, null, Guid.NewGuid(), null, null, operations, null, viewManager, context))
                    && args.Contains("--refund"))
                    Run("ReturnPayment", () => processor.ReturnPayment(order.ResultSum, order.Id, Guid.Empty, Guid.NewGuid(), null, null, null, viewManager, context));
            }
        }

        /// <summary>
        /// Prints the step's outcome and turns any exception into false, which stops the chain
        /// above.
        /// </summary>
        private static bool Run(string name, Action action)
        {
            try
            {
                action();
                Console.WriteLine(name + ": success");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{name}: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }
    }
}
