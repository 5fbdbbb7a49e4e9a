/*
 * Exception type for mail errors that carries only a message.
 */
using System;

namespace Utility.SMTPEmail
{
    public class MailException : Exception
    {
        public MailException(string message) : base(message)
        {
        }
    }
}
