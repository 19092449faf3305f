namespace solbeto.Model
{
    public class TruckWeightingPause
    {
    }
}
