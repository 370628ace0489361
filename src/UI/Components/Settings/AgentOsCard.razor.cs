using BridaVan.Drivers.AgentOS;
using BridaVan.Shared.Storage;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// Connection-level override for the BridaVan Remote Device Controller (Agent OS)
/// binary path — persisted under the <c>agentos.controller_path</c> key, which
/// <see cref="ControllerPathResolver"/> reads when a device connects. The resolver
/// already auto-discovers the install, so this is purely an escape hatch.
///
/// Marked as "Advanced" because most users should never need it. Renders nothing
/// when the host has no browser-persisted key/value storage.
/// </summary>
public partial class AgentOsCard : ComponentBase
{
	[Inject] private BlazorBlueprint.Components.ToastService ToastService { get; set; } = default!;

	/// <summary>
	/// Optional — resolved from DI on demand rather than injected, because not every
	/// host registers it; <c>null</c> means this host has no browser key/value storage
	/// (the card then renders nothing).
	/// </summary>
	private ILocalStorage? LocalStorage => Sp.GetService<ILocalStorage>();

	[Inject] private IServiceProvider Sp { get; set; } = default!;

	/// <summary>True once the user has saved an override (saved value non-empty). Drives the "Reset" button.</summary>
	private bool IsOverride => !string.IsNullOrWhiteSpace(_saved);

	/// <summary>True when the input differs from the last-saved value — drives the "Save" button.</summary>
	private bool HasChanges => _draft.Trim() != (_saved ?? "");

	private string? _saved;
	private string _draft = "";
	private string? _validationError;
	private ControllerPathResolver.Discovery? _discovered;

	protected override async Task OnInitializedAsync()
	{
		if (LocalStorage is null) return;
		_saved = await LocalStorage.GetAsync("agentos.controller_path");
		// The draft starts equal to the saved value, so Save is disabled until the user edits.
		_draft = _saved ?? "";
		_discovered = ControllerPathResolver.Resolve();
	}

	private async Task SaveAsync()
	{
		if (LocalStorage is null) return;
		var trimmed = _draft.Trim();
		// Validation sees the trimmed text, the same value that gets stored.
		_validationError = ControllerPathResolver.ValidateOverride(trimmed);
		if (_validationError is not null) return;

		try
		{
			// An empty draft removes the key rather than storing an empty string, so IsOverride
			// turns false and discovery applies again.
			if (trimmed.Length == 0)
			{
				await LocalStorage.RemoveAsync("agentos.controller_path");
				// _saved changes only after the storage call succeeds, so a failed write keeps
				// HasChanges true and the draft unsaved.
				_saved = null;
				ToastService.Success("Controller path override removed — discovery applies on the next connect.");
			}
			else
			{
				await LocalStorage.SetAsync("agentos.controller_path", trimmed);
				_saved = trimmed;
				ToastService.Success("Controller path saved — applies on the next device connect.");
			}
		}
		catch (Exception e)
		{
			ToastService.Error(e.Message, "Couldn't save controller path");
		}
	}

	private async Task ResetAsync()
	{
		_draft = "";
		_validationError = null;
		// Reset goes through SaveAsync with an empty draft, taking the removal branch.
		await SaveAsync();
	}
}
