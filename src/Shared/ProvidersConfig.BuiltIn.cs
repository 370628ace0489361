namespace BridaVan.Shared
{
    /// <summary>The name of the built-in provider of <see cref="ProvidersConfig"/>.</summary>
    public sealed partial record ProvidersConfig
    {
        /// <summary>The provider BridaVan brings: BridaVan Inference, under the name a section's default provider seeds from.</summary>
        public const string BuiltIn = "bridavan";
    }
}
