/*
 * Exception carrying the message when a chart configuration value fails validation.
 */
using System;

namespace Cyviria.MostraLog.ViewModel
{
    internal sealed class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }
}
