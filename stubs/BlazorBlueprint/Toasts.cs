// Stand-in for BlazorBlueprint: ToastService (Success/Error/Warning/Info with an optional title),
// BbToastProvider that shows its messages, and AddBlazorBlueprintComponents that registers them.
using BlazorBlueprint.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace BlazorBlueprint.Components
{
    /// <summary>Short messages for the user; each stays for <see cref="Duration"/> or until dismissed.</summary>
    public sealed class ToastService
    {
        public sealed record Entry(string Kind, string Message, string? Title);

        private readonly List<Entry> _entries = [];
        public static readonly TimeSpan Duration = TimeSpan.FromSeconds(5);
        public event Action? Changed;

        public IReadOnlyList<Entry> Entries { get { lock (_entries) return [.. _entries]; } }

        public void Success(string message, string? title = null) => Show("success", message, title);
        public void Error(string message, string? title = null) => Show("error", message, title);
        public void Warning(string message, string? title = null) => Show("warning", message, title);
        public void Info(string message, string? title = null) => Show("info", message, title);

        public void Dismiss(Entry entry)
        {
            lock (_entries) if (!_entries.Remove(entry)) return;
            Changed?.Invoke();
        }

        private void Show(string kind, string message, string? title)
        {
            var entry = new Entry(kind, message, title);
            lock (_entries) _entries.Add(entry);
            Changed?.Invoke();
            _ = Task.Delay(Duration).ContinueWith(_ => Dismiss(entry), TaskScheduler.Default);
        }
    }

    /// <summary>Shows the ToastService's messages in a live region.</summary>
    public class BbToastProvider : BbElement, IDisposable
    {
        [Inject] private ToastService Toasts { get; set; } = null!;

        protected override void OnInitialized() => Toasts.Changed += Refresh;
        private void Refresh() => InvokeAsync(StateHasChanged);
        public void Dispose() => Toasts.Changed -= Refresh;

        protected override void AddAttributes(RenderTreeBuilder b)
        {
            b.AddAttribute(10, "role", "region");
            b.AddAttribute(11, "aria-live", "polite");
        }
        protected override void AddContent(RenderTreeBuilder b)
        {
            foreach (var t in Toasts.Entries)
            {
                b.OpenElement(0, "div");
                b.SetKey(t);
                b.AddAttribute(1, "class", "bb-toast");
                b.AddAttribute(2, "data-variant", t.Kind);
                b.AddAttribute(3, "role", t.Kind == "error" ? "alert" : "status");
                if (t.Title is not null)
                {
                    b.OpenElement(4, "div"); b.AddAttribute(5, "class", "bb-toast-title"); b.AddContent(6, t.Title); b.CloseElement();
                }
                b.OpenElement(7, "div"); b.AddAttribute(8, "class", "bb-toast-description"); b.AddContent(9, t.Message); b.CloseElement();
                b.OpenElement(10, "button");
                b.AddAttribute(11, "type", "button");
                b.AddAttribute(12, "aria-label", "Dismiss");
                b.AddAttribute(13, "onclick", EventCallback.Factory.Create(this, () => Toasts.Dismiss(t)));
                b.AddContent(14, "×");
                b.CloseElement();
                b.CloseElement();
            }
        }
    }

    public static class BbServiceCollectionExtensions
    {
        public static IServiceCollection AddBlazorBlueprintComponents(this IServiceCollection services) =>
            services.AddScoped<ToastService>();
    }
}

namespace BlazorBlueprint.Primitives.Services
{
    /// <summary>
    /// The stand-in's overlays render in place, so nothing is portalled: the namespace holds only
    /// this note's type, which BridaVan's layouts import and never call.
    /// </summary>
    internal static class PortalNote { }
}
