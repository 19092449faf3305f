namespace solbeto.Model
{
    public class InventoryEnvelope_cauley
    {
    }
}
