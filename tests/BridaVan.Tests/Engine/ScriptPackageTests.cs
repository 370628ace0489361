using BridaVan.Operations.Run.Engine.CustomTools;
using Xunit;

namespace BridaVan.Tests.Engine;

public sealed class ScriptPackageTests : IDisposable
{
    private readonly string _project = Directory.CreateTempSubdirectory("bv-pkg-").FullName;

    public void Dispose() => Directory.Delete(_project, true);

    [Fact]
    public async Task A_custom_tools_package_line_is_restored_from_the_projects_feed()
    {
        // The project's own nuget.config names a folder feed holding the package.
        var feed = Directory.CreateDirectory(Path.Combine(_project, "feed")).FullName;
        // The package file comes from this user's global NuGet cache, so the test expects Otp.NET
        // 1.4.1 to be restored there already; after the clear, the temp folder is the project's
        // only feed.
        var cached = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages", "otp.net", "1.4.1", "otp.net.1.4.1.nupkg");
        File.Copy(cached, Path.Combine(feed, "otp.net.1.4.1.nupkg"));
        File.WriteAllText(Path.Combine(_project, "nuget.config"),
            $"<configuration><packageSources><clear /><add key=\"local\" value=\"{feed}\" /></packageSources></configuration>");
        // ZXing.Net has no file in the feed, yet the resolution still succeeds and lists it as
        // provided by the app.
        var scan = PackageDirectiveParser.Parse("#:package Otp.NET@1.4.1\n#:package ZXing.Net@0.16.11\nusing OtpNet;\n");

        var resolution = await ScriptPackageResolver.ResolveAsync(
            [.. scan.Directives.Select(d => (d, "codes.cs"))], _project, CancellationToken.None, 120_000);

        Assert.Empty(scan.Errors);
        Assert.Contains(resolution.AssemblyPaths, p => Path.GetFileName(p) == "Otp.NET.dll" && File.Exists(p));
        Assert.Contains("Otp.NET@1.4.1", resolution.ResolvedPackages);
        Assert.Equal(["ZXing.Net"], resolution.AppProvidedDirectives);
    }

    [Fact]
    public async Task Two_versions_of_one_package_are_refused()
    {
        // The two directives come from different script files, so the clash is caught across files
        // and not only within one.
        var ex = await Assert.ThrowsAsync<ToolLoadException>(() => ScriptPackageResolver.ResolveAsync(
            [(new PackageDirective("Humanizer", "2.14.1"), "a.cs"), (new PackageDirective("Humanizer", "3.0.1"), "b.cs")],
            _project, CancellationToken.None, 120_000));
        Assert.Contains("two versions", ex.Message);
    }
}
