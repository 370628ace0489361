using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Services.Runs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Asks what to do with runs that cannot start right now: queue them or don't start them.
/// </summary>
public class QueueRunDialog : ComponentBase
{
	/// <summary>
	/// Runs that cannot start now. The prompt shows only while there are any.
	/// </summary>
	[Parameter, EditorRequired]
	public IReadOnlyList<PendingStart> Requests { get; set; } = Array.Empty<PendingStart>();

	/// <summary>
	/// Queues every listed run, each starting as soon as it can.
	/// </summary>
	[Parameter]
	public EventCallback OnQueueAll { get; set; }

	/// <summary>
	/// Gives the listed runs up.
	/// </summary>
	[Parameter]
	public EventCallback OnDiscardAll { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		// An empty list renders nothing, so the parent closes the prompt by clearing the list
		// rather than through a flag.
		if (Requests.Count > 0)
		{
			__builder.OpenComponent<ConfirmDialog>(0);
			__builder.AddComponentParameter(1, "Open", true);
			__builder.AddComponentParameter(2, "Title",
				Requests.Count == 1 ? "This run can't start right now" : $"{Requests.Count} runs can't start right now");
			__builder.AddComponentParameter(3, "Description",
				$"A queued run starts automatically as soon as it can, and gives up after {RunQueue.QueueTimeout.TotalMinutes:0} minutes of waiting.");
			__builder.AddComponentParameter(4, "ConfirmText",
				Requests.Count == 1 ? "Queue run" : $"Queue all {Requests.Count}");
			__builder.AddComponentParameter(5, "CancelText", "Don't start");
			__builder.AddComponentParameter(6, "OnConfirm", EventCallback.Factory.Create(this, OnQueueAll));
			// Cancelling, by button or by closing, discards every listed run; none are kept for
			// later.
			__builder.AddComponentParameter(7, "OnCancel", EventCallback.Factory.Create(this, OnDiscardAll));
			__builder.AddAttribute(8, "ChildContent", (RenderFragment)(__builder2 =>
			{
				__builder2.OpenElement(9, "div");
				__builder2.AddAttribute(10, "class", "space-y-2 pt-2");

				// Each row shows the run's label with the reason it cannot start yet.
				foreach (var request in Requests)
				{
					__builder2.OpenElement(11, "div");
					__builder2.AddAttribute(12, "class", "flex items-start gap-2 text-sm");
					__builder2.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(13);
					__builder2.AddComponentParameter(14, "Name", "play");
					__builder2.AddComponentParameter(15, "Size", 13);
					__builder2.AddComponentParameter(16, "Class", "text-muted-foreground shrink-0 mt-0.5");
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(17, "\n                    ");
					__builder2.OpenElement(18, "div");
					__builder2.AddAttribute(19, "class", "min-w-0");
					__builder2.OpenElement(20, "div");
					__builder2.AddAttribute(21, "class", "font-medium truncate");
					__builder2.AddContent(22, request.Label);
					__builder2.CloseElement();
					__builder2.AddMarkupContent(23, "\n                        ");
					__builder2.OpenElement(24, "div");
					__builder2.AddAttribute(25, "class", "text-xs text-muted-foreground");
					__builder2.AddContent(26, request.Reason);
					__builder2.CloseElement();
					__builder2.CloseElement();
					__builder2.CloseElement();
				}

				__builder2.CloseElement();
			}));
			__builder.CloseComponent();
		}
	}
}
