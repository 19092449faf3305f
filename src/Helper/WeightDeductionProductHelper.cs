using Newtonsoft.Json;
using Prism.Services.Dialogs;
using solbeto.Model;

namespace solbeto.Helper
{
    public static class WeightDeductionProductHelper
    {
        /// <summary>
        /// The weight adjustment that the digital scale dialog returns in shop-buy mode, as JSON
        /// for the web view; null when the dialog returned none.
        /// </summary>
        public static string ToWebJson(IDialogParameters parameters)
        {
            if (parameters == null || !parameters.ContainsKey("WeightAdjustment"))
            {
                return null;
            }
            var adjustment = parameters.GetValue<WeightAdjustment>("WeightAdjustment");
            return adjustment == null ? null : JsonConvert.SerializeObject(adjustment);
        }
    }
}
