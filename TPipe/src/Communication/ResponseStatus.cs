using System;


namespace TPipe.Communication
{
    // Declare a strong type which will be used in the protocol. This avoids potential mispelled strings.
    public sealed class ResponseStatus
    {
         public static readonly String Ok = "Ok";
         public static readonly String GenericError = "GenericError";
         public static readonly String SyntaxError = "SyntaxError";
         public static readonly String Pending = "Pending";
         public static readonly String AuthenticationError = "AuthenticationError";
         public static readonly String UnknownAction = "UnknownAction";
         public static readonly String NoClientError = "NoClientError";

         /// <summary>
         /// A null or empty status counts as success, so only a named status other than Ok is a
         /// failure.
         /// </summary>
         public static bool IsOk(String status)
         {
             // Case is ignored under the current culture, so "ok" and "OK" also pass.
             return String.IsNullOrEmpty(status) || String.Equals(Ok, status, StringComparison.CurrentCultureIgnoreCase);
         }
    }
}
