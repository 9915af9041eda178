/*
 * Builds the app shell by hand with a RenderTreeBuilder: a top navigation bar of NavLinks and
 * agent controls, a licence banner, the routed page inside main, then the error panel. Each
 * element is tagged with the scoped-CSS attribute so the layout stylesheet reaches it. AddNavLink
 * wraps every link in its own region, so its inner sequence numbers restart at zero without
 * clashing. The Time link renders only when the injected PackService reports a billable-time pack.
 */
using IxleVel.LocalApi.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace IxleVel.LocalApi.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    // Scoped-CSS marker the layout's stylesheet is keyed to.
    private const string Scope = "b-0vlxwyskr6";
    /// <summary>
    /// Newline plus indent, emitted as markup text between sibling links.
    /// </summary>
    private const string Gap = "\n    ";

    [Inject] private PackService Packs { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "topnav");
        // A value-less attribute whose name is the scope marker, matching the markers written into
        // the literal markup strings.
        builder.AddAttribute(2, Scope);
        builder.AddMarkupContent(3,
            "<a class=\"brand\" href=\"/\" aria-label=\"IxleVel timeline\" b-0vlxwyskr6>" +
            "<img src=\"brand/ixlevel-lockup.svg\" alt=\"IxleVel\" width=\"116\" height=\"26\" b-0vlxwyskr6></a>" + Gap);
        AddNavLink(builder, 4, "/", "Timeline", NavLinkMatch.All);
        builder.AddMarkupContent(5, Gap);
        AddNavLink(builder, 6, "/focus", "Focus");
        builder.AddMarkupContent(7, Gap);
        AddNavLink(builder, 8, "/review", "Review");
        builder.AddMarkupContent(9, Gap);
        AddNavLink(builder, 10, "/reports", "Reports");
        // Sequence 11 stays reserved whether or not Time renders, so the renderer can match frames
        // across renders.
        if (Packs.HasBillableTimePack())
        {
            AddNavLink(builder, 11, "/time", "Time");
        }
        AddNavLink(builder, 12, "/labels", "Labels");
        builder.AddMarkupContent(13, Gap);
        AddNavLink(builder, 14, "/rules", "Rules");
        builder.AddMarkupContent(15, Gap);
        AddNavLink(builder, 16, "/integrations", "Integrations");
        builder.AddMarkupContent(17, Gap);
        AddNavLink(builder, 18, "/devices", "Devices");
        builder.AddMarkupContent(19, Gap);
        AddNavLink(builder, 20, "/cloud", "Cloud");
        builder.AddMarkupContent(21, Gap + "<span class=\"spacer\" b-0vlxwyskr6></span>" + Gap);
        builder.OpenComponent<AgentControls>(22);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(23, "\n\n");
        builder.OpenComponent<LicenceBanner>(24);
        builder.CloseComponent();
        builder.AddMarkupContent(25, "\n\n");

        builder.OpenElement(26, "main");
        builder.AddAttribute(27, Scope);
        // Body is the routed page content supplied by LayoutComponentBase.
        builder.AddContent(28, Body);
        builder.CloseElement();

        builder.AddMarkupContent(29, "\n\n");
        // The blazor-error-ui id is the element Blazor's script reveals on an unhandled error.
        builder.AddMarkupContent(30,
            "<div id=\"blazor-error-ui\" data-nosnippet b-0vlxwyskr6>\n" +
            "    An unhandled error has occurred.\n" +
            "    <a href=\".\" class=\"reload\" b-0vlxwyskr6>Reload</a>\n" +
            "    <span class=\"dismiss\" b-0vlxwyskr6>🗙</span></div>");
    }

    private static void AddNavLink(RenderTreeBuilder builder, int sequence, string href, string text, NavLinkMatch? match = null)
    {
        // The region gives the fixed inner sequences 0–3 their own numbering space per link.
        builder.OpenRegion(sequence);
        builder.OpenComponent<NavLink>(0);
        builder.AddComponentParameter(1, "href", href);
        // Without a match, NavLink keeps its default prefix matching; "/" passes All so Timeline
        // isn't marked active on every page.
        if (match is not null)
        {
            builder.AddComponentParameter(2, "Match", match.Value);
        }
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
