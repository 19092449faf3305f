/*
 * Pairs a toast's message text with its type, with no behavior.
 */
using System;
using Prism.Mvvm;

namespace solbeto.Model
{
    public class ToastMessage
    {
        public string Message { get; set; }
        public ToastMessageType Type { get; set; }
    }
}
