/*
 * Exception for API failures that can carry an HTTP status code. Only the status-code constructors
 * set StatusCode; the message-only ones leave it at zero and IsUnauthorized false.
 */
using System;

namespace Pelbedex.TM1.API
{
    public class APIException : Exception
    {
        public int StatusCode { get; private set; }
        public bool IsUnauthorized { get; private set; }

        public APIException(String message) : base(message) { }

        public APIException(String message, Exception ex) : base(message, ex) { }

        public APIException(Int32 statusCode, string message) : base(message)
        {
            this.StatusCode = statusCode;
            // Both 401 and 403 set IsUnauthorized, so that flag alone cannot tell a rejected login
            // from a forbidden resource.
            if (statusCode == 401 || statusCode == 403)
                this.IsUnauthorized = true;
        }

        public APIException(Int32 statusCode, string message, Exception ex) : base(message, ex)
        {
            this.StatusCode = statusCode;
            if (statusCode == 401 || statusCode == 403)
                this.IsUnauthorized = true;
        }
    }
}
