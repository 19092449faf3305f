namespace solbeto.Model
{
    public class WeightDeductionSettings
    {
    }
}
