/*
 * Carries the JSON bodies exchanged with the payment service: register requests for an order or a
 * refund, and responses that share an error code and description and may add a new order id, a
 * refund id or a status.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.WBPayPlugin
{
    /// <summary>
    /// Request and response bodies of PaymentApi; properties are named as on the wire.
    /// </summary>
    public class RegisterRequest
    {
        /// <summary>
        /// Integer amount; the tests expect hundredths of the order total, so an order summing
        /// 45.50 is sent as 4550.
        /// </summary>
        public int amount { get; set; }
        public string qr_code { get; set; }
        public int created_at { get; set; }
        public string invoice_id { get; set; }
        public List<Position> positions { get; set; }
    }

    public class RegisterRefundRequest
    {
        public int amount { get; set; }
        public string order_id { get; set; }
        public int created_at { get; set; }
        public string invoice_id { get; set; }
        public List<Position> positions { get; set; }
    }

    public class BaseResponse
    {
        public string error_code { get; set; }
        public string error_description { get; set; }
    }

    public class RegisterResponse : BaseResponse
    {
        public ResponseData data { get; set; }

        public class ResponseData
        {
            public string order_id { get; set; }
        }
    }

    public class RegisterRefundResponse : BaseResponse
    {
        public ResponseData data { get; set; }

        public class ResponseData
        {
            public string refund_id { get; set; }
        }
    }

    public class DoResponse : BaseResponse
    {
    }

    public class StateResponse : BaseResponse
    {
        public ResponseData data { get; set; }

        public class ResponseData
        {
            public string status { get; set; }
            public string fail_reason_description { get; set; }
        }
    }
}
