namespace DriverUpdater;

/// <summary>
/// Creates COM objects from their ProgID.
/// </summary>
static class Com
{
    /// <summary>
    /// An unknown ProgID throws rather than returning null.
    /// </summary>
    public static object Create(string progId) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(progId, throwOnError: true)!)!;
}
