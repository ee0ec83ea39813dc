/*
 * Carries the outcome of a trade API call as a success flag, a TradeAPIErrors code and a message;
 * the two-argument constructor and CreateSuccess set the message to an empty string.
 */
namespace TradingPlatformCommons.Data
{
    public enum TradeAPIErrors
    {
        /// <summary>
        /// First member, so its value is 0: a default ReturnedStatus has IsSuccess false with Error
        /// API_no_error and a null Message.
        /// </summary>
        API_no_error,
        API_not_initialized,
        API_not_connected,
        API_already_logged_in,
        API_login_incorrect,
        API_host_connect_timeout,
        API_login_timeout,
        API_connect_attempt_failed,
        API_incompatible_version,
        API_invalid_new_password,
        API_unknown_order_type,
        API_unknown_contract,
        API_unknown_orderID,
        API_amend_disabled,
        API_invalid_state_for_amend,
        API_invalid_state_for_cancel,
        API_invalid_amend_order_type,
        API_invalid_price,
        API_invalid_lots,
        API_no_permission,
        API_custom_message,
    }

    public struct ReturnedStatus
    {
        public bool IsSuccess;

        public TradeAPIErrors Error;
        public string Message;

        public ReturnedStatus(bool isSuccess, TradeAPIErrors error, string message)
        {
            this.IsSuccess = isSuccess;
            this.Error = error;
            this.Message = message;
        }

        public ReturnedStatus(bool isSuccess, TradeAPIErrors error) : this(isSuccess, error, "")
        {
        }

        /// <summary>
        /// Shorthand for success with API_no_error and an empty message.
        /// </summary>
        public static ReturnedStatus CreateSuccess()
        {
            return new ReturnedStatus(true, TradeAPIErrors.API_no_error, "");
        }
    }
}
