namespace solbeto.Model
{
    public class CreateProductForm
    {
    }
}
