using BridaVan.DeviceManagement;
using BridaVan.DeviceManagement.Provisioning;
using BridaVan.Drivers.Android;
using BridaVan.Drivers.Provisioning;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// Android SDK lifecycle — where BridaVan manages it and a way to delete it. The Android
/// emulator's automatic setup installs the SDK to a persistent per-user location (so
/// the provisioned emulator survives reboots); this card shows where that is, what it
/// occupies, and removes it along with the emulators and downloaded archives.
///
/// Managed by BridaVan only — a user-installed SDK (one BridaVan merely detected) is shown
/// read-only and never offered for deletion.
/// </summary>
public partial class AndroidSdkCard : ComponentBase
{
	[Inject] private BlazorBlueprint.Components.ToastService ToastService { get; set; } = default!;
	[Inject] private IServiceProvider Sp { get; set; } = default!;

	private AndroidEmulatorProvisioner? _local;

	private string? _managedRoot;
	private string? _detectedRoot;
	private long? _size;
	private bool _confirming;
	private bool _deleting;
	private ProvisionProgress? _deletePhase;

	protected override Task OnInitializedAsync() => RefreshAsync();

	private async Task RefreshAsync()
	{
		if (Local is null) return;
		_managedRoot = Local.ManagedSdkRoot;
		_detectedRoot = Local.DetectedSdkRoot;
		// Size is computed only for the managed root; a detected user SDK gets no size.
		_size = _managedRoot is null ? null : await Local.ComputeSdkSizeAsync();
		StateHasChanged();
	}

	private async Task DeleteAsync()
	{
		if (Local is null) return;
		_confirming = false;
		_deleting = true;
		var reporter = new Progress<ProvisionProgress>(p =>
		{
			_deletePhase = p;
			// Progress reports can arrive off the renderer's context, so the re-render is
			// marshalled through InvokeAsync and not awaited.
			_ = InvokeAsync(StateHasChanged);
		});
		try
		{
			await Local.RemoveManagedSdkAsync(ProvisionedAvdNames(), reporter);
			ToastService.Success("Android SDK removed.");
		}
		catch (Exception e)
		{
			ToastService.Error(e.Message, "Couldn't delete the Android SDK");
		}
		finally
		{
			_deleting = false;
			_deletePhase = null;
			// Refreshing in finally re-reads the roots and size after success or failure, so a
			// partly removed SDK still shows its real state.
			await RefreshAsync();
		}
	}

	/// <summary>The AVD names BridaVan provisioned — so a running emulator (which locks its AVD's files) can be stopped before deletion.</summary>
	private IReadOnlyList<string> ProvisionedAvdNames()
	{
		var profiles = Sp.GetService<DeviceProfileService>();
		// Without the profile service, no AVD names are passed to the removal.
		if (profiles is null) return [];
		// Profiles without an AvdName option fall back to the default name, and Distinct lists
		// each shared AVD once.
		return profiles.Profiles
			.OfType<AndroidDeviceProfile>()
			.Where(p => p.Provision is not null)
			.Select(p => p.Provision!.Options.Get("AvdName") ?? "bridavan-android")
			.Distinct()
			.ToList();
	}

	/// <summary>
	/// A null lookup is not cached, so each access asks the container again; without the
	/// provisioner every action returns early.
	/// </summary>
	private AndroidEmulatorProvisioner? Local => _local ??= Sp.GetService<AndroidEmulatorProvisioner>();

	/// <summary>KB/MB/GB formatting: 711MB reads better than 745472000 bytes.</summary>
	private static string FormatSize(long bytes) => bytes switch
	{
		>= 1L << 30 => $"{bytes / (double)(1L << 30):0.0} GB",
		>= 1L << 20 => $"{bytes / (double)(1L << 20):0} MB",
		_ => $"{bytes / (double)(1L << 10):0} KB",
	};
}
