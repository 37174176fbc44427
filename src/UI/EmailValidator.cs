/*
 * Accepts a string only if it is non-blank, parses as a MailAddress, equals the parsed address,
 * and has a host containing a dot.
 */
using System;
using System.Net.Mail;

namespace Fennetec.Addin.SW.UI
{
    public static class EmailValidator
    {
        public static bool IsValid(string text) 
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            try
            {
                var address = new MailAddress(text);

                return address.Address == text && address.Host.Contains(".");
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
