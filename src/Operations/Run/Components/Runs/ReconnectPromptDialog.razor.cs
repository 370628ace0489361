using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Asks what to do about integrations whose credential this machine does not have. Reconnect, or
/// deactivate them and run.
/// </summary>
public class ReconnectPromptDialog : ComponentBase
{
	/// <summary>
	/// The integrations the run is about to use without a credential, or null when the prompt is closed.
	/// </summary>
	[Parameter]
	public IReadOnlyList<Integration>? Affected { get; set; }

	/// <summary>
	/// Leaves without starting.
	/// </summary>
	[Parameter]
	public EventCallback OnCancel { get; set; }

	/// <summary>
	/// Runs with the affected integrations deactivated.
	/// </summary>
	[Parameter]
	public EventCallback OnDeactivateAndRun { get; set; }

	/// <summary>
	/// Reconnects the affected integrations.
	/// </summary>
	[Parameter]
	public EventCallback OnReconnect { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		// Read once so the null check, the counts and the list all use the same list.
		var affected = Affected;

		// Null renders nothing and closes the prompt; an empty list still opens it, with the
		// plural wording.
		if (affected is not null)
		{
			__builder.OpenComponent<ConfirmDialog>(0);
			__builder.AddComponentParameter(1, "Open", true);
			// Count decides singular or plural here and in the description, so one integration
			// reads "it" and two or more read "they" and "them".
			__builder.AddComponentParameter(2, "Title", affected.Count == 1 ? "An integration needs reconnecting" : "Integrations need reconnecting");
			__builder.AddComponentParameter(3, "Description",
				$"{(affected.Count == 1 ? "This integration has" : "These integrations have")} no credential on this machine (the project was connected elsewhere). If you run without reconnecting, {(affected.Count == 1 ? "it" : "they")} will be deactivated, and tests that use {(affected.Count == 1 ? "it" : "them")} may fail.");
			__builder.AddComponentParameter(4, "ConfirmText", "Reconnect");
			__builder.AddComponentParameter(5, "OnConfirm", EventCallback.Factory.Create(this, OnReconnect));
			__builder.AddComponentParameter(6, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
			// Each affected integration is listed by its account email, which identifies it
			// without exposing a credential.
			__builder.AddAttribute(7, "ChildContent", (RenderFragment)(__builder2 =>
			{
				__builder2.OpenElement(8, "ul");
				__builder2.AddAttribute(9, "class", "text-sm list-disc pl-5 space-y-0.5 pt-2");

				foreach (var integration in affected)
				{
					__builder2.OpenElement(10, "li");
					__builder2.AddContent(11, "E-Mail (");
					__builder2.AddContent(12, integration.Account.Email);
					__builder2.AddContent(13, ")");
					__builder2.CloseElement();
				}

				__builder2.CloseElement();
			}));
			// The deactivate choice is passed as the alternative button, apart from confirm and
			// cancel, so the dialog offers three ways out.
			__builder.AddAttribute(14, "Alternative", (RenderFragment)(__builder2 =>
			{
				__builder2.OpenComponent<BusyButton>(15);
				__builder2.AddComponentParameter(16, "Variant", ButtonVariant.Destructive);
				__builder2.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create(this, OnDeactivateAndRun));
				// BusyText shows while OnDeactivateAndRun is still running, for example while the
				// integrations are being deactivated before the run starts.
				__builder2.AddComponentParameter(18, "BusyText", "Deactivating…");
				__builder2.AddAttribute(19, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(20, "Deactivate and run")));
				__builder2.CloseComponent();
			}));
			__builder.CloseComponent();
		}
	}
}
