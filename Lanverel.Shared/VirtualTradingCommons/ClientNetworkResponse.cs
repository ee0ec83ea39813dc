/*
 * Builds an XML text message from a client code and an argument list, then encodes it as UTF-8
 * into a buffer the caller supplies. GetMessage wraps the escaped values in NetworkMsg and Content
 * elements and joins the arguments with Delimiter. The first GetBytes overload builds that message
 * and writes its bytes from index 0. The second overload encodes any given string the same way.
 */
namespace VirtualTradingCommons
{
    public class ClientNetworkResponse
    {
        public const string Delimiter = "\n";
        public string ClientCode { get; set; }
        public string[] Arguments { get; set; }

        public string GetMessage()
        {
            // Null is returned only when both are null; an empty Arguments array still yields an
            // empty Arguments element.
            if ((this.ClientCode == null) && (this.Arguments == null))
            {
                return null;
            }

            System.Text.StringBuilder buffer = new System.Text.StringBuilder();

            // Construct the actual XML string going to server
            buffer.Append("<?xml version='1.0' encoding='utf-8' ?>");
            buffer.Append("<NetworkMsg>");
            buffer.Append("<Content>");

            if (this.ClientCode != null)
            {
                buffer.Append("<ClientCode>");
                buffer.Append(System.Security.SecurityElement.Escape(this.ClientCode));
                buffer.Append("</ClientCode>");
            }

            if (this.Arguments != null)
            {
                buffer.Append("<Arguments>");
                // Example: Arguments {"a", "b<"} gives "a\nb&lt;", with the delimiter only between
                // items and none trailing.
                for (int i = 0; i < this.Arguments.Length; i++)
                {
                    buffer.Append(System.Security.SecurityElement.Escape(this.Arguments[i]));
                    if (i != this.Arguments.Length - 1)
                    {
                        buffer.Append(Delimiter);
                    }
                }
                buffer.Append("</Arguments>");
            }

            buffer.Append("</Content>");
            buffer.Append("</NetworkMsg>");

            // the values are escaped (&, <, >, quotes) in order to avoid having exceptions when parsing xml.
            return buffer.ToString();
        }

        public int GetBytes(byte[] sendBuffer)
        {
            string messageContainer = this.GetMessage();

            int NoOfEncodedBytes = -1;
            // Callers can tell a missing message (-1) from a successful encode, which returns the
            // byte count.
            if (messageContainer == null)   // neither a code nor arguments: nothing to send
            {
                return NoOfEncodedBytes;
            }

            try
            {
                // Encoding.GetBytes throws an ArgumentException if sendBuffer lacks room from
                // index 0, and an ArgumentNullException, which derives from it, if sendBuffer is
                // null; both are returned as -1.
                NoOfEncodedBytes = System.Text.Encoding.UTF8.GetBytes(
                                 messageContainer, 0, messageContainer.Length, sendBuffer, 0);
            }
            catch (System.ArgumentException)
            {
                return -1;
            }

            return NoOfEncodedBytes;
        }

        /// <summary>
        /// Encodes the caller's string as is, without the XML wrapping or escaping that GetMessage
        /// adds.
        /// </summary>
        public int GetBytes(byte[] sendBuffer, string message)
        {
            int NoOfEncodedBytes = -1;

            try
            {
                NoOfEncodedBytes = System.Text.Encoding.UTF8.GetBytes(
                                 message, 0, message.Length, sendBuffer, 0);
            }
            catch (System.ArgumentException)
            {
                return -1;
            }

            return NoOfEncodedBytes;
        }
    }
}
