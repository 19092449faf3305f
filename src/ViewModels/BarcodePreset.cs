/*
 * Pairs two settable strings, Name and Value, with no validation, defaults or change notification.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Helper;
using solbeto.Model;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using System.Windows;
using Sentry.Protocol;

namespace solbeto.ViewModels
{
    public class BarcodePreset
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
