namespace BridaVan.Desktop.Mac.Components;
/// <summary>
/// Empty partial half of the generated imports component; it carries no behaviour.
/// </summary>
public class _Imports
{
    protected void Execute()
    {

    }
}
