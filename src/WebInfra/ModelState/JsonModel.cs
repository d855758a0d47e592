namespace Symero.Apart.WebInfra.ModelState;

/// <summary>
/// A JSON answer that carries one value, such as a message for the panel.
/// </summary>
public class JsonModel<T>
{
    public JsonModel(T data)
    {
        Data = data;
    }

    public T Data { get; set; }
}
