using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Setup;
using BridaVan.Devices.Setup.Android;
using Xunit;

namespace BridaVan.Tests.Devices;

public class AndroidEmulatorProvisionerTests
{
    /// <summary>
    /// Package path of the system image. NewProvisioner builds the matching directory under the
    /// temporary SDK root, so the image reads as installed.
    /// </summary>
    private const string Image = "system-images;android-34;google_apis;x86_64";

    [Fact]
    public async Task Creates_starts_and_stops_an_AVD_through_avdmanager_the_emulator_and_adb()
    {
        var tools = new FakeAndroidTools();
        var provisioner = NewProvisioner(tools);
        var spec = new AndroidProvisionSpec(Lifecycle.Persistent, AvdName: "Pixel_Test", SystemImage: Image, DeviceDefinition: "pixel_9", Headless: true);
        var instance = provisioner.Resolve(spec, DeviceRef.ForProfile("pixel"));

        // The fake's AVD list stays empty until a create succeeds, so the first recheck must find
        // the AVD missing.
        await instance.RecheckAsync();
        Assert.Equal(InstanceState.Missing, instance.State);
        await instance.InvokeOperationAsync(instance.Declared(InstanceOperations.Create)!);
        Assert.Equal(InstanceState.Materialized, instance.State);
        await instance.InvokeOperationAsync(instance.Declared(InstanceOperations.Start)!);
        Assert.Equal(InstanceState.Running, instance.State);
        // The serial comes from adb devices, which lists emulator-5554 only after StartDetached
        // has run.
        Assert.Equal("emulator-5554", Assert.IsType<AndroidClientSpec>(Assert.Single(instance.ClientSpecs)).Serial);
        await instance.InvokeOperationAsync(instance.Declared(InstanceOperations.Stop)!);
        Assert.Equal(InstanceState.Materialized, instance.State);

        Assert.Contains("avdmanager create avd -n Pixel_Test -k " + Image + " -d pixel_9", tools.Commands);
        Assert.Contains("emulator -avd Pixel_Test -no-window", tools.Commands);
        Assert.Contains("adb -s emulator-5554 shell getprop sys.boot_completed", tools.Commands);
        Assert.Contains("adb -s emulator-5554 emu kill", tools.Commands);
        // The kill must follow the launch, because the fake counts the emulator as running only
        // between the two.
        Assert.True(tools.Commands.IndexOf("adb -s emulator-5554 emu kill") > tools.Commands.IndexOf("emulator -avd Pixel_Test -no-window"));
        // The image directory with its source.properties already exists, so no sdkmanager install
        // may run.
        Assert.DoesNotContain(tools.Commands, c => c.StartsWith("sdkmanager", StringComparison.Ordinal));
    }

    [Fact]
    public async Task A_failed_avdmanager_create_is_reported_with_its_output_and_the_AVD_stays_missing()
    {
        var tools = new FakeAndroidTools { CreateFails = true };
        var instance = NewProvisioner(tools).Resolve(new AndroidProvisionSpec(Lifecycle.Persistent, AvdName: "Pixel_Test", SystemImage: Image), DeviceRef.ForProfile("pixel"));
        await instance.RecheckAsync();

        // The fake answers the create with exit code 1 and the reason on stderr, and that reason
        // must reach the message.
        var failure = await Assert.ThrowsAsync<ToolFailedException>(() => instance.InvokeOperationAsync(instance.Declared(InstanceOperations.Create)!));

        Assert.Contains("Couldn't create the emulator 'Pixel_Test'", failure.Message);
        Assert.Contains("Package path is not valid", failure.Message);
        // A failed create never marks the AVD as existing in the fake, so the state stays Missing.
        Assert.Equal(InstanceState.Missing, instance.State);
    }

    private static AndroidEmulatorProvisioner NewProvisioner(FakeAndroidTools tools)
    {
        // Each provisioner gets a fresh SDK root. The image path repeats Image's
        // semicolon-separated segments as directories.
        var sdk = Directory.CreateTempSubdirectory("bridavan-sdk-").FullName;
        var image = Path.Combine(sdk, "system-images", "android-34", "google_apis", "x86_64");
        Directory.CreateDirectory(image);
        // The test counts on this file marking the image as installed. The first test then expects
        // no sdkmanager call.
        File.WriteAllText(Path.Combine(image, "source.properties"), "Pkg.Revision=1\n");
        // resolveTool puts every tool under sdk/bin. The fake matches on the file name only, so
        // that directory never has to exist.
        return new AndroidEmulatorProvisioner(
            runner: tools,
            resolveTool: tool => Path.Combine(sdk, "bin", tool),
            sdkRootOverride: sdk,
            resolveJavaHome: () => "/usr/lib/jvm/default-java")
        {
            AvdHomeOverride = Directory.CreateTempSubdirectory("bridavan-avd-").FullName,
            ConsolesOverride = new NoConsoles(),
        };
    }

    /// <summary>avdmanager, the emulator and adb as they answer for one AVD on console port 5554.</summary>
    private sealed class FakeAndroidTools : IProcessRunner
    {
        private bool _avdExists;
        private bool _running;

        public bool CreateFails { get; init; }

        public List<string> Commands { get; } = [];

        public Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments, string? stdin = null, TimeSpan? timeout = null,
            IReadOnlyDictionary<string, string>? environment = null, CancellationToken cancellationToken = default)
        {
            // A command is recorded as the tool's file name plus its space-joined arguments, the
            // exact form the assertions match.
            var line = Path.GetFileName(executable) + " " + string.Join(' ', arguments);
            Commands.Add(line);
            // Commands the test doesn't script succeed with empty output, so they don't fail it.
            return Task.FromResult(line switch
            {
                "avdmanager list avd -c" => Ok(_avdExists ? "Pixel_Test\n" : ""),
                _ when line.StartsWith("avdmanager create avd", StringComparison.Ordinal) => Create(),
                "adb devices" => Ok("List of devices attached\n" + (_running ? "emulator-5554\tdevice\n" : "")),
                "adb -s emulator-5554 emu avd name" => _running ? Ok("Pixel_Test\nOK\n") : new ProcessResult(1, "", "error: device not found"),
                "adb -s emulator-5554 shell getprop sys.boot_completed" => Ok("1\n"),
                "adb -s emulator-5554 emu kill" => Kill(),
                _ => Ok(""),
            });
        }

        /// <summary>
        /// Streaming runs get the same answers as plain runs, and no lines are passed to
        /// onOutputLine.
        /// </summary>
        public Task<ProcessResult> RunStreamingAsync(string executable, IReadOnlyList<string> arguments, Action<string> onOutputLine, TimeSpan timeout,
            IReadOnlyDictionary<string, string>? environment = null, CancellationToken cancellationToken = default)
            => RunAsync(executable, arguments, null, timeout, environment, cancellationToken);

        public IStartedProcess StartDetached(string executable, IReadOnlyList<string> arguments, IReadOnlyDictionary<string, string>? environment = null)
        {
            Commands.Add(Path.GetFileName(executable) + " " + string.Join(' ', arguments));
            // Any detached start counts as the emulator coming up. From here adb devices lists
            // emulator-5554.
            _running = true;
            return new Running();
        }

        private ProcessResult Create()
        {
            if (CreateFails)
                return new ProcessResult(1, "", "Error: Package path is not valid. Valid system image paths are:");
            _avdExists = true;
            return Ok("");
        }

        private ProcessResult Kill()
        {
            _running = false;
            return Ok("OK: killing emulator, bye bye\n");
        }

        private static ProcessResult Ok(string stdout) => new(0, stdout, "");
    }

    private sealed class Running : IStartedProcess
    {
        /// <summary>
        /// The process never exits, so the emulator looks alive until emu kill.
        /// </summary>
        public bool HasExited => false;
        public int ExitCode => 0;
        public string Stdout => "";
        public string Stderr => "";
        public void Kill() { }
    }

    private sealed class NoConsoles : IEmulatorConsoles
    {
        public Task<IReadOnlyList<RunningEmulator>> ListAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<RunningEmulator>>([]);
        public Task KillAsync(int consolePort, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
