namespace Zalnomex.VentaSmart;

/// <summary>
/// Startup profile for the Unycop Win point of sale; it starts as the Nixfarma profile does.
/// </summary>
class UnycopWin
{
    public const string ErpName = "UnycopWin";

    public static void Run(string[] args)
    {
        Nixfarma.RunPerfil(ErpName);
    }
}
