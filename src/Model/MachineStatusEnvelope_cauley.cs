namespace solbeto.Model
{
    public class MachineStatusEnvelope_cauley
    {
    }
}
