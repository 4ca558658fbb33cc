/*
 * Plugin entry point. The constructor registers one WBPayPaymentProcessor with the front and keeps
 * the returned subscription. Dispose releases every held subscription in reverse order of
 * registration and empties the stack.
 */
using Resto.Front.Api.Attributes;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.WBPayPlugin
{
    [PluginLicenseModuleId(21016318)]
    public class WBPayPlugin : IFrontPlugin
    {
        private readonly Stack<IDisposable> subscriptions;

        //IDisposable member
        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }

        public WBPayPlugin()
        {
            subscriptions = new Stack<IDisposable>();
            var processor = new WBPayPaymentProcessor();
            var subscription = PluginContext.Operations.RegisterPaymentSystem(processor);
            subscriptions.Push(subscription);
        }
    }
}
