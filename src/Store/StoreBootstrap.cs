namespace WorksConverter.App.Store;

/// <summary>Switches that differ in a Microsoft Store build. There is no Store build of this program.</summary>
public static class StoreBootstrap
{
    /// <summary>Store builds update through the Store; this build checks the update feed itself.</summary>
    public static bool ShouldCheckForExternalUpdates => true;
}
