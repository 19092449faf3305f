namespace solbeto
{
    public partial class App
    {
        /// <summary>Registers the persisted models as the default realm's schema before the first realm opens.</summary>
        partial void InitializeRealm()
        {
            RealmModuleInitializer.Initialize();
        }
    }
}
