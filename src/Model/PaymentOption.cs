using Prism.Commands;

namespace solbeto.Model
{
    /// <summary>
    /// One payment button on the kiosk: its label, icon, the command it runs and whether it can be
    /// chosen.
    /// </summary>
    public class PaymentOption
    {
        public PaymentOption(string name, string imagePath, DelegateCommand command, bool isEnabled)
        {
            Name = name;
            ImagePath = imagePath;
            Command = command;
            IsEnabled = isEnabled;
        }

        public string Name { get; set; }
        public string ImagePath { get; set; }
        public DelegateCommand Command { get; set; }
        public bool IsEnabled { get; set; }
    }
}
