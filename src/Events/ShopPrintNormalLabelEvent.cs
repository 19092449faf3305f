using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// Carries no payload, unlike ShopPrintWeightLabelEvent, which carries a LabelSticker.
    /// </summary>
    public class ShopPrintNormalLabelEvent : PubSubEvent { }
}
