/*
 * Builds the list of receipt positions that is sent with payment and refund registrations, taken
 * from an order's items. Each plain product item that is neither a modifier nor deleted becomes
 * one position, followed by its priced, non-deleted modifiers. Compound items then add their
 * primary and secondary components, each with its own modifiers, and finally the compound's common
 * modifiers. Prices are converted to hundredths and truncated to int. Within each of the two
 * passes, positions keep the order's item order.
 */
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.WBPayPlugin
{
    public static class Helper
    {
        /// <summary>
        /// Returns an empty list when no items match. The order must be non-null.
        /// </summary>
        public static List<Position> GetItems(IOrder order)
        {
            var items = new List<Position>();

            foreach (var orderItemProduct in order.Items.OfType<IOrderProductItem>()
                            .Where(orderItemProduct => orderItemProduct.Product.Type != ProductType.MODIFIER && !orderItemProduct.Deleted))
            {
                Position position = null;
                // A fractional (weighed) amount cannot be sent as a whole count, so the line total
                // goes out as one unit: 0.5 at 300.00 gives price 300*0.5*100 = 15000, count 1. A
                // whole amount of 2 at 150.00 gives price 15000, count 2.
                if (orderItemProduct.Amount != Math.Round(orderItemProduct.Amount))
                    position = new Position()
                    {
                        name = orderItemProduct.Product.Name,
                        price = (int)(orderItemProduct.Price * orderItemProduct.Amount * 100),
                        count = 1
                    };
                else
                    position= new Position()
                    {
                        name = orderItemProduct.Product.Name,
                        price = (int)(orderItemProduct.Price * 100),
                        count = (int)orderItemProduct.Amount
                    };
                items.Add(position);

                // Modifiers priced 0 are left out, and a fractional modifier amount is truncated
                // by the int cast.
                foreach (var product in orderItemProduct.AssignedModifiers.Where(a => a.Price > 0 && !a.Deleted))
                {
                    var p= new Position()
                    {
                        name = product.Product.Name,
                        price = (int)(product.Price * 100),
                        count = (int)product.Amount
                    };
                    items.Add(p);
                }
            }

            // Compound items are handled in a second pass, so their positions always come after
            // every plain product position.
            foreach (var orderItemProduct in order.Items.OfType<IOrderCompoundItem>()
                .Where(orderItemProduct => !orderItemProduct.Deleted))
            {
                var component = orderItemProduct.PrimaryComponent;
                if (component != null)
                {
                    // The component is counted with the compound item's amount, not its own.
                    var item = new Position()
                    {
                        name = component.Product.Name,
                        price = (int)(component.Price * 100),
                        count = (int)orderItemProduct.Amount
                    };

                    items.Add(item);

                    foreach (var product in component.Modifiers.Where(a => a.Price > 0 && !a.Deleted))
                    {
                        var p = new Position()
                        {
                            name = product.Product.Name,
                            price = (int)(product.Price * 100),
                            count = (int)product.Amount
                        };
                        items.Add(p);
                    }
                }

                component = orderItemProduct.SecondaryComponent;
                if (component != null)
                {
                    var item = new Position()
                    {
                        name = component.Product.Name,
                        price = (int)(component.Price * 100),
                        count = (int)orderItemProduct.Amount
                    };

                    items.Add(item);

                    foreach (var product in component.Modifiers.Where(a => a.Price > 0 && !a.Deleted))
                    {
                        var p = new Position()
                        {
                            name = product.Product.Name,
                            price = (int)(product.Price * 100),
                            count = (int)product.Amount
                        };
                        items.Add(p);
                    }
                }


                // Common modifiers apply to the whole compound item and are added once, after both
                // components.
                foreach (var product in orderItemProduct.CommonModifiers.Where(a => a.Price > 0 && !a.Deleted))
                {
                    var p = new Position()
                    {
                        name = product.Product.Name,
                        price = (int)(product.Price * 100),
                        count = (int)product.Amount
                    };
                    items.Add(p);
                }
            }

            return items;
        }
    }
}
