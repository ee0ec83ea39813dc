/*
 * Defines numeric codes for socket messages. ClientCodes runs from 200 to 214 and ServerCodes from
 * 100 to 115, so the two ranges never overlap and a value alone shows which enum it belongs to.
 * ClientStates has four values, 0 to 3.
 */
namespace VirtualTradingCommons
{
    public enum ClientCodes
    {
        /// <summary>
        /// Every value is explicit, so adding or reordering members does not shift existing
        /// numbers.
        /// </summary>
        Client_loggin = 200, Client_test = 201, Client_subscribe = 202, Client_unsubscribe = 203, Client_add_order = 204,
        Client_modify_order_by_id = 205, Client_modify_order_by_price = 206, Client_cancel_order_by_id = 207,
        Client_cancel_order_by_contract = 208, Client_cancel_order_by_contract_price = 209,
        Client_cancel_buy_by_contract = 210, Client_cancel_sell_by_contract = 211,
        Client_cancel_all = 212,
        Client_get_data = 213,
        Client_logout = 214,
    }

    public enum ServerCodes
    {
        /// <summary>
        /// ServerCodes are numbered in sequence; a new code would take 116.
        /// </summary>
        Server_user_invalid_newPassword = 100,
        Server_user_wrong_password = 101,
        Server_user_already_logged_in = 102,
        Server_user_IP_restricted = 103,
        Server_user_loggin_success = 104,
        Server_Version_Incompatible = 105,
        Server_ack_test = 106,
        Server_no_cash = 107,
        Server_cannot_open = 108,
        Server_being_cut = 109,
        Server_cannot_change_system_order = 110,
        Server_buy_limit_exceeded = 111,
        Server_sell_limit_exceeded = 112,
        Server_force_logout = 113,
        Server_custom_message = 114,
        Server_otp_required = 115,
        //OTP 번호가 필요합니다.
    }

    public enum ClientStates
    {
        /// <summary>
        /// Zero is Normal, which is also the default value of an uninitialised ClientStates.
        /// </summary>
        Normal = 0, Closed = 1, Cancel = 2, Cut = 3
    }
}
