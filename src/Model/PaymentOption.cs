using System.Windows.Input;

namespace solbeto.Model
{
    /// <summary>
    /// One payment button on the kiosk: its label, icon, the command it runs and whether it can be
    /// chosen.
    /// </summary>
    public class PaymentOption
    {
        public PaymentOption(string name, string imagePath, ICommand command, bool isEnabled)
        {
            Name = name;
            ImagePath = imagePath;
            Command = command;
            IsEnabled = isEnabled;
        }

        public string Name { get; set; }
        public string ImagePath { get; set; }
        public ICommand Command { get; set; }
        public bool IsEnabled { get; set; }
    }
}
