using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Host;
using Resto.Front.Api.WBPayPlugin.Properties;
using System;
using System.IO;
using System.Linq;
using WBPayServer;
using Xunit;

namespace Resto.Front.Api.WBPayPlugin.Tests
{
    /// <summary>
    /// Loads the plug-in as the host does, against the payment service stand-in at the server setting.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Static, so the key file and the listener are made once and shared by every test, and the
        /// private key is already on disk before any plug-in signs a call.
        /// </summary>
        private static readonly PaymentService service = StartService();
        private readonly OperationService operations = new OperationService();
        private readonly ViewManager viewManager = new ViewManager();
        private readonly PaymentDataContext context = new PaymentDataContext();
        private readonly WBPayPlugin plugin;
        private readonly IPaymentProcessor processor;

        public PluginTests()
        {
            // PluginContext is static and must be set before the plug-in is constructed, because
            // construction registers the processor with this test's OperationService; Single then
            // requires exactly one registration.
            PluginContext.Operations = operations;
            PluginContext.Log = new ConsoleLog();
            plugin = new WBPayPlugin();
            processor = operations.PaymentSystems.Single();
        }

        public void Dispose() => plugin.Dispose();

        /// <summary>
        /// The plug-in signs with the private key at certificate_path; the service checks with the public key.
        /// </summary>
        private static PaymentService StartService()
        {
            // A new key pair for each run; StreamWriter overwrites any file already at
            // certificate_path.
            var generator = new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var keys = generator.GenerateKeyPair();
            using (var writer = new StreamWriter(Settings.Default.certificate_path))
                new PemWriter(writer).WriteObject(keys.Private);
            return new PaymentService(Settings.Default.server, keys.Public);
        }

        [Fact]
        public void LoadingRegistersTheProcessorAndDisposeReleasesIt()
        {
            Assert.Equal("WBPay", processor.PaymentSystemKey);
            plugin.Dispose();
            // Empty shows that disposing the plug-in ran the release action that
            // RegisterPaymentSystem handed back.
            Assert.Empty(operations.PaymentSystems);
        }

        [Fact]
        public void CollectDataRefusesOnlyAnEmptyOrder()
        {
            var order = AddOrder(0m);
            // With a price of 0 the order still totals 3.00 from the two teas, so it is accepted;
            // only the ResultSum forced to 0 below is refused.
            processor.CollectData(order.Id, Guid.Empty, null, null, viewManager, context);
            order.ResultSum = 0;
            var ex = Assert.Throws<PaymentActionFailedException>(() => processor.CollectData(order.Id, Guid.Empty, null, null, viewManager, context));
            Assert.Equal("Нельзя оплачивать пустой заказ", ex.Message);
        }

        [Fact]
        public void GetItemsListsPricedLinesInHundredths()
        {
            var order = new Order
            {
                Items = new IOrderItem[]
                {
                    new CompoundItem
                    {
                        Amount = 2,
                        PrimaryComponent = new CompoundItemComponent { Product = Dish("Half A"), Price = 3.5m, Modifiers = new[] { Modifier("Sauce", 0.5m, 1), Modifier("Free sauce", 0, 1) } },
                        SecondaryComponent = new CompoundItemComponent { Product = Dish("Half B"), Price = 4 },
                        CommonModifiers = new[] { Modifier("Cheese", 1, 1), Modifier("Deleted cheese", 1, 1, true) }
                    },
                    new CompoundItem { Amount = 1, PrimaryComponent = new CompoundItemComponent { Product = Dish("Soup"), Price = 2 } },
                    new CompoundItem { Amount = 1, Deleted = true, PrimaryComponent = new CompoundItemComponent { Product = Dish("Gone soup"), Price = 2 } },
                    new ProductItem
                    {
                        Product = Dish("Tea"), Price = 1.239m, Amount = 3,
                        AssignedModifiers = new[] { Modifier("Lemon", 0.2m, 2), Modifier("Sugar", 0, 1), Modifier("Milk", 0.3m, 1, true), Modifier("Syrup", 0.4m, 0.5m) }
                    },
                    new ProductItem { Product = Dish("Cake"), Price = 1.5m, Amount = 0.333m },
                    new ProductItem { Product = Dish("Gone"), Price = 9, Amount = 1, Deleted = true },
                    new ProductItem { Product = new Product { Name = "Topping", Type = ProductType.MODIFIER }, Price = 1, Amount = 1 }
                }
            };

            var lines = Helper.GetItems(order).Select(p => $"{p.name}:{p.price}:{p.count}");

            // Expected: product items come before compound items, whatever their order in Items;
            // prices are cut to hundredths (1.239 gives 123); zero-priced, deleted and
            // MODIFIER-typed lines are left out; a fractional dish amount is folded into the price
            // with count 1 (1.5 × 0.333 = 0.4995 gives 49), while a fractional modifier amount
            // falls to count 0 (Syrup at 0.5); compound halves take the compound's Amount of 2,
            // but their modifiers keep their own amount of 1.
            Assert.Equal(new[] { "Tea:123:3", "Lemon:20:2", "Syrup:40:0", "Cake:49:1", "Half A:350:2", "Sauce:50:1", "Half B:400:2", "Cheese:100:1", "Soup:200:1" }, lines);
        }

        [Fact]
        public void PayRegistersTheSignedOrderAndKeepsTheServiceOrderId()
        {
            var order = PaidOrder(42.5m);

            var sent = service.Orders[context.RollbackData];
            // Pizza at 42.50 plus two teas at 1.50 totals 45.50, which is sent as 4550.
            Assert.Equal(4550, (int)sent["amount"]);
            Assert.Equal("qr-1", (string)sent["qr_code"]);
            // The positions sent must equal GetItems serialized field by field.
            Assert.True(JToken.DeepEquals(JArray.FromObject(Helper.GetItems(order)), sent["positions"]));
            Assert.Equal("succeeded", (string)sent["status"]);
        }

        [Fact]
        public void EmergencyCancelRefundsThePaidOrder()
        {
            var order = PaidOrder(20);

            processor.EmergencyCancelPayment(order.ResultSum, order.Id, Guid.Empty, Guid.NewGuid(), null, null, null, viewManager, context);

            var refund = service.Refunds.Values.Single(r => (string)r["order_id"] == context.RollbackData);
            // The whole paid total is refunded: 20 + 3.00 = 23.00, sent as 2300.
            Assert.Equal(2300, (int)refund["amount"]);
            // The refund's invoice id is ref- followed by the order's Guid.
            Assert.Equal("ref-" + order.Id, (string)refund["invoice_id"]);
            Assert.Equal("succeeded", (string)refund["status"]);
        }

        [Fact]
        public void PayEndsInCancelOrFailureWithoutACode()
        {
            var order = AddOrder(10);
            // A null dialog result stands for the cashier cancelling the dialog.
            viewManager.Result = null;
            Assert.Throws<PaymentActionCancelledException>(() => Pay(order));

            viewManager.Result = new CardInputDialogResult { Track2 = "" };
            Assert.Equal("Пустой QR-код", Assert.Throws<PaymentActionFailedException>(() => Pay(order)).Message);
            // Neither outcome leaves rollback data behind for a later refund.
            Assert.Null(context.RollbackData);
        }

        [Fact]
        public void RefundFailuresReachTheCashier()
        {
            // An error body: the service refuses to refund more than is still paid.
            var order = PaidOrder(20);
            var ex = Assert.Throws<PaymentActionFailedException>(() => Return(order, order.ResultSum + 1));
            Assert.Equal("Refund of 2400 is larger than the 2300 still paid", ex.Message);

            // The sandbox scenario that an amount of 666.00 asks for fails the refund.
            order = PaidOrder(663);
            // The register and do calls both answer ERR_NONE here; the failure comes back as the
            // refund's status, and its fail_reason_description becomes the message.
            ex = Assert.Throws<PaymentActionFailedException>(() => Return(order, order.ResultSum));
            Assert.Equal("Refund declined by scenario success-payment-failure-refund", ex.Message);
        }

        private Order AddOrder(decimal price)
        {
            var items = new[]
            {
                new ProductItem { Product = Dish("Pizza"), Price = price, Amount = 1 },
                new ProductItem { Product = Dish("Tea"), Price = 1.5m, Amount = 2 }
            };
            // ResultSum is the price plus 3.00 for two teas at 1.50; every order gets Number 7.
            var order = new Order { Number = 7, Items = items, ResultSum = items.Sum(i => i.Price * i.Amount) };
            operations.Orders.Add(order);
            return order;
        }

        private Order PaidOrder(decimal price)
        {
            var order = AddOrder(price);
            // Every paid order answers the dialog with QR code qr-1 from the barcode tab.
            viewManager.Result = new BarcodeInputDialogResult { Barcode = "qr-1" };
            Pay(order);
            return order;
        }

        private void Pay(Order order) =>
            processor.Pay(order.ResultSum, order, null, Guid.NewGuid(), null, null, operations, null, viewManager, context);

        private void Return(Order order, decimal sum) =>
            processor.ReturnPayment(sum, order.Id, Guid.Empty, Guid.NewGuid(), null, null, null, viewManager, context);

        private static Product Dish(string name) => new Product { Name = name, Type = ProductType.DISH };

        private static ModifierItem Modifier(string name, decimal price, decimal amount, bool deleted = false) =>
            new ModifierItem { Product = new Product { Name = name, Type = ProductType.MODIFIER }, Price = price, Amount = amount, Deleted = deleted };
    }
}
