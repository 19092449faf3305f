namespace solbeto.Model
{
    /// <summary>
    /// Names of the scale setting. TypeDigitalScale names SolveNorettings.DigitalScaleModeType:
    /// "DigitalScale" is a scale read over a COM port.
    /// </summary>
    public class DigitalScaleModel
    {
        public enum TypeDigitalScale
        {
            DigitalScale
        }
    }
}
