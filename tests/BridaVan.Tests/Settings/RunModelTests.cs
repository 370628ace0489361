using BridaVan.AppData.Models;
using BridaVan.Configuration;
using BridaVan.Shared;
using Xunit;

namespace BridaVan.Tests.Settings;

/// <summary>Which model a run and a project part use, by entitlement (023 RunModelRules).</summary>
public sealed class RunModelTests
{
    // The user's own Anthropic model is chosen for everything.
    private static readonly ModelSetup OwnModel = new(
        new GlobalModelConfig { Provider = "claude", ModelId = "claude-own" },
        new RunModelConfig(),
        new ProvidersConfig { Definitions = new Dictionary<string, ProviderDefinition> { ["claude"] = new AnthropicProvider() } });

    [Fact]
    public void A_run_on_an_own_model_needs_a_licence_and_runs_on_the_hosted_model_without_one()
    {
        // Without a licence the own model is ignored and the run uses the hosted default.
        var unlicensed = RunModelRules.ResolveRun(OwnModel, ModelEntitlement.BridaVanHub);
        Assert.Null(unlicensed.Byom);
        Assert.Equal(BridaVanModels.Default.Id, unlicensed.HubModelId);

        var licensed = RunModelRules.ResolveRun(OwnModel, ModelEntitlement.License);
        // The label joins "BYOM" and the provider's name with a middle dot.
        Assert.Equal(("claude-own", "BYOM · Anthropic"), (licensed.Byom.ModelId, licensed.Byom.Label));
    }

    [Fact]
    public void A_part_on_another_own_provider_falls_back_to_the_runs_model_with_a_notice_unless_entitled()
    {
        var part = new ModelSelection { Provider = "other", ModelId = "m" };
        // "claude" and "other" are both defined as Anthropic providers, and the part asks for
        // "other".
        var setup = OwnModel with { Providers = OwnModel.Providers with { Definitions = new Dictionary<string, ProviderDefinition> { ["claude"] = new AnthropicProvider(), ["other"] = new AnthropicProvider() } } };

        // With no entitlement, the part runs on the run's model and carries a notice naming the
        // part and the provider.
        var fallback = Assert.IsType<ModelChoice.SameAsRun>(RunModelRules.ResolveFeature(setup, part, ModelEntitlement.None, "Dreaming"));
        Assert.Contains("Dreaming: the model is set to your own provider 'other', which needs a license", fallback.Notice);
        // A hub employee may use the own provider, so the part keeps model "m".
        Assert.Equal("m", Assert.IsType<ModelChoice.Own>(RunModelRules.ResolveFeature(setup, part, ModelEntitlement.BridaVanHubEmployee, "Dreaming")).Spec.ModelId);

        // Hosted inference for a part is kept off a licensed run on its own model.
        var hosted = new ModelSelection { Provider = "bridavan", ModelId = null };
        Assert.IsType<ModelChoice.SameAsRun>(RunModelRules.ResolveFeature(setup, hosted, ModelEntitlement.License, "Dreaming"));
    }
}
