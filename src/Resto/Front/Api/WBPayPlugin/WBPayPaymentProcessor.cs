/*
 * Implements the payment system registered with the front. Pay asks the cashier to scan a QR code,
 * registers the payment with the order's positions, and confirms it. It then stores the service's
 * order id as rollback data and polls the payment status. ReturnPayment, also used for emergency
 * cancellation, reads that rollback data and runs the same register, confirm and poll sequence
 * against the refund endpoints. CheckError turns a transport error, or a response whose error_code
 * is not "ERR_NONE", into PaymentActionFailedException, which is how failures reach the front.
 * Silent payment and refund are not supported.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Diagnostics;
using System.Threading;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.WBPayPlugin
{
    public class WBPayPaymentProcessor : IPaymentProcessor
    {
        public string PaymentSystemKey => "WBPay";

        public string PaymentSystemName => "WBPay";

        /// <summary>
        /// Always false, so the front never picks the silent path, which throws.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }


        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Rejects a zero-total order before any dialog or network call.
            if (PluginContext.Operations.GetOrderById(orderId).ResultSum == 0)
                throw new PaymentActionFailedException("Нельзя оплачивать пустой заказ", false);
        }

        /// <summary>
        /// Emergency cancellation is a full refund through ReturnPayment, so it depends on the
        /// rollback data that Pay stores.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Shared by all instances. It is reset at the start of Pay and ReturnPayment and set to
        /// true by the wait window's close button.
        /// </summary>
        public static bool cancel { get; set; } = false;
        

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            cancel = false;

            try
            {
                PluginContext.Log.Info($"Payment, orderId={order.Id}, orderNumber={order.Number}, sum={sum}");
                var result = viewManager.ShowExtendedInputDialog("Считайте QR", "", new ExtendedInputDialogSettings()
                {
                    EnableCardSlider = true,
                    EnableBarcode = true,
                    TabTitleBarcode = "Считайте QR-код"
                });

                // Accepts either a card-slider track 2 value or a scanned barcode. A null (dialog
                // closed, or any other result type) counts as cancellation, while an empty string
                // counts as a failure.
                var qr_code = (result as CardInputDialogResult)?.Track2 ?? (result as BarcodeInputDialogResult)?.Barcode;
                if (qr_code == null)
                    throw new PaymentActionCancelledException();
                if (string.IsNullOrEmpty(qr_code))
                    throw new PaymentActionFailedException("Пустой QR-код", false);


                string error;
                RegisterResponse register_response;


                    // The amount is sent in hundredths and truncated, so a sum of 12.345 gives
                    // 1234. The order's Guid serves as the invoice id.
                    register_response = PaymentApi.Register(new RegisterRequest()
                    {
                        amount = (int)(sum * 100),
                        qr_code = qr_code,
                        created_at = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        invoice_id = order.Id.ToString(),
                        positions = Helper.GetItems(order),                        
                    },
                     out error);
                // This check must run before register_response.data is read, because the response
                // is null whenever error is set.
                CheckError(register_response, error);

                DoResponse do_response;
                    do_response = PaymentApi.Do(register_response.data.order_id, out error);
                CheckError(do_response, error);

                // Stored only after confirmation succeeds. ReturnPayment later uses it as the
                // order id for the refund.
                context.SetRollbackData(register_response.data.order_id);

                var sw = new Stopwatch();
                sw.Start();
                // Polls every 3 seconds for at most 2 minutes, about 40 checks. Any status other
                // than succeeded or failed keeps waiting, and a timeout is reported as a failed
                // payment.
                while (sw.Elapsed < TimeSpan.FromMinutes(2))
                {
                        var state_response = PaymentApi.GetState(register_response.data.order_id, out error);
                    CheckError(state_response, error);
                    if (state_response.data.status == "succeeded")
                    {
                        PluginContext.Log.Info("Success");
                        return;
                    }
                    else if (state_response.data.status == "failed")
                        throw new PaymentActionFailedException(state_response.data.fail_reason_description?? "Оплата неуспешна", false);

                    Thread.Sleep(3000);
                }

                throw new PaymentActionFailedException("Оплата неуспешна", false);
            }
            catch (PaymentActionCancelledException ex)
            {
                // Cancellation and failure exceptions are logged and rethrown unchanged, so the
                // front sees the original type. Anything else is wrapped below as a failure
                // carrying its message.
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message, false);
            }
            finally
            {
                PluginContext.Log.Info("Finally pay");
            }
        }

        /// <summary>
        /// The error string is checked first because the response is null whenever it is set.
        /// Otherwise any code other than "ERR_NONE" fails with the service's description.
        /// </summary>
        private static void CheckError(BaseResponse response, string error)
        {
            if (!string.IsNullOrEmpty(error))
                throw new PaymentActionFailedException(error, false);
            if (response.error_code != "ERR_NONE")
                throw new PaymentActionFailedException(response.error_description, false);
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            cancel = false;

            try
            {
                // orderId.Value throws when no order id is given, and the general catch turns that
                // into a failed refund.
                var order = PluginContext.Operations.GetOrderById(orderId.Value);

                PluginContext.Log.Info($"Payment, orderId={order.Id}, orderNumber={order.Number}, sum={sum}");

                string error;

                // This is the payment service order id that Pay saved through SetRollbackData.
                string rollbackData = context.GetRollbackData();                            
                RegisterRefundResponse register_response;

                // The "ref-" prefix keeps the refund invoice id distinct from the payment's, which
                // is the bare order Guid. Positions are rebuilt from the order's current items.
                register_response = PaymentApi.RegisterRefund(new RegisterRefundRequest()
                {
                    amount = (int)(sum * 100),
                    order_id = rollbackData,
                    created_at = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    invoice_id = "ref-" + order.Id.ToString(),
                    positions = Helper.GetItems(order),
                },
                 out error);
                CheckError(register_response, error);

                DoResponse do_response;
                do_response = PaymentApi.DoRefund(rollbackData, register_response.data.refund_id, out error);
                CheckError(do_response, error);

                var sw = new Stopwatch();
                sw.Start();
                // Uses the same polling limits as Pay: 3-second pauses for up to 2 minutes.
                while (sw.Elapsed < TimeSpan.FromMinutes(2))
                {
                    var state_response = PaymentApi.GetRefundState(rollbackData, register_response.data.refund_id, out error);
                    CheckError(state_response, error);
                    if (state_response.data.status == "succeeded")
                    {
                        PluginContext.Log.Info("Success");
                        return;
                    }
                    else if (state_response.data.status == "failed")
                        throw new PaymentActionFailedException(state_response.data.fail_reason_description ?? "Возврат неуспешен", false);

                    Thread.Sleep(3000);
                }

                throw new PaymentActionFailedException("Возврат неуспешен", false);
            }
            catch (PaymentActionFailedException ex)
            {
                // This flow shows no dialog, so it has no separate cancellation catch.
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message, false);
            }
            finally
            {
                PluginContext.Log.Info("Finally pay");
            }
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }
        
    }
}
