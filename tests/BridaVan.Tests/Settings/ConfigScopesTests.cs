using System.Text.Json.Nodes;
using BridaVan.AppData.Projects;
using BridaVan.AppData.Storage;
using BridaVan.AppData.UserConfiguration;
using BridaVan.Configuration;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Persistence;
using BridaVan.Shared;
using Xunit;

namespace BridaVan.Tests.Settings;

public sealed class ConfigScopesTests
{
    /// <summary>
    /// The test assembly is scanned along with the app's, so sections declared in tests are in the
    /// catalog.
    /// </summary>
    private static readonly ConfigSchema Catalog = ConfigSchema.Scan(typeof(UserConfigs).Assembly, typeof(ConfigScopesTests).Assembly);

    private static (OpenProjectConfigService Service, MemoryStorage Secure) Open(TempFolder temp, string project)
    {
        // User files live under temp/data, and local storage under data/local.
        var local = new FileLocalStorage(temp.Sub("data", "local"));
        // Secrets go to an in-memory store, returned so a test can read what was kept there.
        var secure = new MemoryStorage();
        var roots = new ProjectRootTracker();
        // The tracked project holds the project scope in bridavan.json and the project-local scope
        // in .bridavan/bridavan.local.json.
        roots.Set(project);
        return (new OpenProjectConfigService(Catalog, UserConfigs.StoreOver(Catalog, local, secure), roots), secure);
    }

    /// <summary>
    /// Sets one value and removes none.
    /// </summary>
    private static Task Set(OpenProjectConfigService service, string path, string value, PersistenceScope scope) =>
        service.SetAsync([new(path, value)], [], scope);

    [Fact]
    public async Task Project_local_wins_over_project_which_wins_over_user()
    {
        using var temp = new TempFolder();
        var project = temp.Sub("project");
        var (service, _) = Open(temp, project);

        // Each write goes to a higher scope, so each one must take over from the one before.
        await Set(service, "precedenceProbe.value", "user", PersistenceScope.User);
        Assert.Equal("user", service.Get<PrecedenceProbeConfig>().Value);
        await Set(service, "precedenceProbe.value", "project", PersistenceScope.Project);
        Assert.Equal("project", service.Get<PrecedenceProbeConfig>().Value);
        await Set(service, "precedenceProbe.value", "mine", PersistenceScope.ProjectLocal);
        Assert.Equal("mine", service.Get<PrecedenceProbeConfig>().Value);

        // Each value sits in its own scope's file, and a new service reads the same winner.
        Assert.Contains("\"project\"", File.ReadAllText(Path.Combine(project, "bridavan.json")));
        Assert.Contains("\"mine\"", File.ReadAllText(Path.Combine(project, ".bridavan", "bridavan.local.json")));
        var (reopened, _) = Open(temp, project);
        // A new service reads nothing until LoadAsync has read the files.
        await reopened.LoadAsync();
        Assert.Equal("mine", reopened.Get<PrecedenceProbeConfig>().Value);
        Assert.Equal(PersistenceScope.ProjectLocal, reopened.Current.OriginOf("precedenceProbe.value").Scope);

        // Removing the personal value lets the project's show through again.
        await reopened.UnsetAsync<PrecedenceProbeConfig>(PersistenceScope.ProjectLocal);
        Assert.Equal("project", reopened.Get<PrecedenceProbeConfig>().Value);
    }

    [Fact]
    public async Task A_removal_named_in_other_case_removes_the_value_where_it_is_stored()
    {
        using var temp = new TempFolder();
        var (service, _) = Open(temp, temp.Sub("project"));
        await Set(service, "precedenceProbe.value", "project", PersistenceScope.Project);

        // The removal names "Value" in another case and gives no scope, yet it must find and
        // remove the project's "value".
        await service.SetAsync([], ["precedenceProbe.Value"]);

        // With nothing left in any scope, the value reads as null.
        Assert.Null(service.Get<PrecedenceProbeConfig>().Value);
    }

    [Fact]
    public async Task A_scope_the_section_does_not_allow_is_refused()
    {
        using var temp = new TempFolder();
        var (service, _) = Open(temp, temp.Sub("project"));

        // This section does not allow the Machine scope.
        await Assert.ThrowsAsync<ConfigScopeRefusedException>(() => Set(service, "precedenceProbe.value", "x", PersistenceScope.Machine));
    }

    [Fact]
    public async Task A_secret_is_kept_in_secure_storage_behind_a_reference_and_resolved_on_reading()
    {
        using var temp = new TempFolder();
        var (service, secure) = Open(temp, temp.Sub("project"));

        await Set(service, "inference.token", "s3cret", PersistenceScope.User);

        var document = JsonNode.Parse(File.ReadAllText(Path.Combine(temp.Path, "data", "bridavan.json")))!;
        // The file holds only a keychain reference; the secret itself sits in secure storage under
        // "user/inference.token".
        Assert.Equal("os-keychain://user/inference.token", (string?)document["inference"]!["token"]!["path"]);
        Assert.Equal("s3cret", secure.Values["user/inference.token"]);

        // A fresh store over the same files resolves the reference through the secure store.
        var store = UserConfigs.StoreOver(Catalog, new FileLocalStorage(Path.Combine(temp.Path, "data", "local")), secure);
        Assert.Equal("s3cret", (await store.LoadAsync()).Get<BridaVan.AppData.Models.InferenceConfig>().Token);
    }

    [Fact]
    public async Task A_secret_is_refused_outside_the_user_scope()
    {
        using var temp = new TempFolder();
        var (service, _) = Open(temp, temp.Sub("project"));

        // Secrets are refused in every scope but User.
        await Assert.ThrowsAsync<ConfigScopeRefusedException>(() => Set(service, "inference.token", "s3cret", PersistenceScope.Project));
    }

    [Fact]
    public async Task A_typed_setting_refuses_text_outside_its_type_and_range_and_reads_a_reference_through_its_variable()
    {
        using var temp = new TempFolder();
        var (service, _) = Open(temp, temp.Sub("project"));

        // "1.5" is not whole, "0" is below the minimum of 1, and a misspelled path is unknown;
        // none of them changes the stored value.
        var notWhole = await Assert.ThrowsAsync<ConfigValueInvalidException>(() => Set(service, "runs.queue.parallelLimit", "1.5", PersistenceScope.Project));
        Assert.Contains("must be a whole number", notWhole.Message);
        var belowRange = await Assert.ThrowsAnyAsync<ConfigException>(() => Set(service, "runs.queue.parallelLimit", "0", PersistenceScope.Project));
        Assert.Contains("at least 1", belowRange.Message);
        await Assert.ThrowsAsync<UnknownSettingException>(() => Set(service, "runs.queue.parallelLimits", "3", PersistenceScope.Project));
        Assert.Equal(RunQueueConfig.DefaultParallelLimit, service.Get<RunQueueConfig>().ParallelLimit);

        // Exponent notation is accepted when the value is whole: "1e1" reads as 10.
        await Set(service, "runs.queue.parallelLimit", "1e1", PersistenceScope.Project);
        Assert.Equal(10, service.Get<RunQueueConfig>().ParallelLimit);
        // A reference is stored as written and read through the variable, which must be set.
        await Assert.ThrowsAsync<ConfigInvalidException>(() => Set(service, "runs.queue.parallelLimit", "${BV_TEST_PARALLEL}", PersistenceScope.Project));
        // Set before the write, since the write resolves the reference and refuses it while the
        // variable is unset.
        Environment.SetEnvironmentVariable("BV_TEST_PARALLEL", "4");
        await Set(service, "runs.queue.parallelLimit", "${BV_TEST_PARALLEL}", PersistenceScope.Project);
        Assert.Equal(4, service.Get<RunQueueConfig>().ParallelLimit);
        // The file keeps the reference as written, not the resolved 4.
        Assert.Contains("\"${BV_TEST_PARALLEL}\"", File.ReadAllText(Path.Combine(temp.Path, "project", "bridavan.json")));
    }
}
