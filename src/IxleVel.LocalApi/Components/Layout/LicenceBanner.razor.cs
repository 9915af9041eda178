/*
 * Shows the licence status message whenever the licence is not valid. For degraded or
 * collection-blocked states it also shows a field for pasting a new key. Refresh evaluates the
 * licence from the current UTC time and the audit repository's first-event time; it runs at
 * initialisation and again after a key is accepted. Install trims and submits the key, then either
 * reports an expired key or reloads the whole page.
 */
using IxleVel.LocalStore;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using IxleVel.Agent.Core.Licensing;

namespace IxleVel.LocalApi.Components.Layout;

// Licence status banner + key entry. Fail-open UX: the degraded/blocked states are
// informative, never a lock-out.
[LicenceBanner.InteractiveServerModeAttribute]
public class LicenceBanner : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuditRepository Audit { get; set; } = null!;
    [Inject] private LicenceService Licence { get; set; } = null!;

    private LicenceState? _state;
    private string _key = "";
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing before the first evaluation and nothing when the licence is valid; every
        // other status shows at least the message.
        if (_state is null || _state.Status == LicenceStatus.Valid) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "licence-banner " + (Blocked ? "blocked" : ""));

        builder.OpenElement(2, "span");
        builder.AddContent(3, _state.Message);
        builder.CloseElement();

        // Statuses that still allow collection and are not degraded get the message only, with no
        // key entry.
        if (Blocked || _state.Status == LicenceStatus.Degraded)
        {
            builder.OpenElement(4, "input");
            builder.AddAttribute(5, "placeholder", "Paste licence key");
            builder.AddAttribute(6, "size", "40");
            builder.AddAttribute(7, "value", BindConverter.FormatValue(_key));
            // Together with SetUpdatesAttributeName this forms two-way binding: the change event
            // writes _key, and a null value becomes an empty string.
            builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _key = value ?? "", _key));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.AddMarkupContent(9, "\n            ");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Install));
            builder.AddContent(12, "Apply licence");
            builder.CloseElement();

            if (_error != null)
            {
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "error");
                builder.AddContent(15, _error);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override void OnInitialized() => Refresh();

    private void Refresh() => _state = Licence.Evaluate(DateTimeOffset.UtcNow, Audit.GetFirstEventAt());

    /// <summary>
    /// Blocked comes from the service's collection rule, not from a particular status value.
    /// </summary>
    private bool Blocked => _state is not null && !LicenceService.IsCollectionAllowed(_state);

    private void Install()
    {
        _error = null;
        // On rejection _key is kept, so the pasted text stays in the field for correction.
        if (Licence.InstallKey(_key.Trim()))
        {
            _key = "";
            Refresh();
            // An accepted key can still evaluate as blocked, so the fresh state decides between
            // showing the expiry error and reloading.
            if (Blocked) _error = "Key accepted but it has expired.";
            else Nav.NavigateTo(Nav.Uri, forceLoad: true); // re-evaluate the whole page
        }
        else _error = "That key is not valid.";
    }

    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
