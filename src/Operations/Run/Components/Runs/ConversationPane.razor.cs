using BridaVan.Operations.Run.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// The EXECUTION column of the Runs page: the live conversation, laid out by the shared
/// conversation log.
/// </summary>
public class ConversationPane : ComponentBase
{
    [Parameter, EditorRequired]
    public ConversationPaneModel Pane { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "flex-1 min-h-0 bg-background");
        // The conversation log is keyed by Pane.Key, so changing the key throws away the old log
        // and its state instead of reusing it for another conversation.
        __builder.OpenComponent<BridaVan.Operations.Run.Components.ConversationLog.ConversationLog>(2);
        __builder.AddComponentParameter(3, "Messages", Pane.Messages);
        __builder.AddComponentParameter(4, "ProjectRoot", Pane.ProjectRoot);
        __builder.AddComponentParameter(5, "IsRunning", Pane.IsRunning);
        __builder.AddComponentParameter(6, "Headline", Pane.Headline);
        // Only forwards the stop request; StopPending lets the log show that a stop is already
        // under way.
        __builder.AddComponentParameter(7, "OnStop", EventCallback.Factory.Create(this, Pane.OnStop));
        __builder.AddComponentParameter(8, "StopPending", Pane.StopPending);
        __builder.AddComponentParameter(9, "EmptyMessage", Pane.EmptyMessage);
        __builder.SetKey(Pane.Key);
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
