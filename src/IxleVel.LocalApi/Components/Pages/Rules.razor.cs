/*
 * Shows a page for managing classification rules. Each render reads three lists cached from the
 * injected LabellingService: suggested rules, the label catalog and the existing rules. It shows
 * the suggestions, a new-rule form and a table of existing rules, and each row's buttons call back
 * into the service. Every action that changes something (accept, dismiss, create, toggle, delete)
 * calls Load afterwards, so the tables always show what the service holds and never a locally
 * edited copy. Form fields are plain strings bound on change; Create turns them into a
 * RulePredicate and then clears them.
 */
using System.Collections.Generic;
using System.Linq;
using IxleVel.Agent.Core.Labelling;
using IxleVel.Classification;
using IxleVel.LocalApi.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace IxleVel.LocalApi.Components.Pages;

[Route("/rules")]
[Rules.InteractiveServerRenderMode]
public class Rules : ComponentBase
{
    [Inject] private LabellingService Labelling { get; set; } = null!;

    /// <summary>
    /// These start empty so the first render works before OnInitialized fills them; Load replaces
    /// each list whole rather than changing it in place.
    /// </summary>
    private IReadOnlyList<ClassificationRule> _rules = System.Array.Empty<ClassificationRule>();
    private IReadOnlyList<Label> _labels = System.Array.Empty<Label>();
    private IReadOnlyList<LabellingService.RuleSuggestionView> _suggested = System.Array.Empty<LabellingService.RuleSuggestionView>();
    private string _name = "";
    private string _process = "";
    private string _title = "";
    private string _domain = "";
    private string _labelId = "";
    /// <summary>
    /// Starts checked, and Create does not reset it, so the choice carries over to the next rule
    /// made in the same session.
    /// </summary>
    private bool _applyHistory = true;
    /// <summary>
    /// Null hides the status paragraph. Each action's most recent result overwrites it, and toggle
    /// and delete leave the previous message in place.
    /// </summary>
    private string? _message;

    /// <summary>
    /// A rule needs a non-blank name, a chosen label and at least one non-blank pattern. For
    /// example, name "Docs" with a label chosen but all three patterns blank gives false, so the
    /// create button stays disabled.
    /// </summary>
    private bool CanCreate =>
        !string.IsNullOrWhiteSpace(_name)
        && _labelId.Length > 0
        && (_process.Trim().Length > 0 || _title.Trim().Length > 0 || _domain.Trim().Length > 0);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "IxleVel — rules")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Labelling rules</h1>\n");
        builder.AddMarkupContent(5, "<p class=\"note\">Rules label matching activity automatically with provenance \"user rule\". A manual label always wins over a rule.</p>");

        // The suggestions panel is left out entirely when there are none, while the form is always
        // shown.
        if (_suggested.Count > 0)
            RenderSuggestions(builder);

        RenderNewRuleForm(builder);

        builder.AddMarkupContent(108, "\n\n");
        builder.AddMarkupContent(109, "<h2>Existing rules</h2>");
        // With no rules the page ends here, after the empty-state note, and the table is never
        // opened.
        if (_rules.Count == 0)
        {
            builder.AddMarkupContent(110, "<p class=\"empty\">No rules yet. Create one above, or from any segment on the timeline.</p>");
            return;
        }

        RenderExistingRules(builder);
    }

    private void RenderSuggestions(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "panel offer");
        builder.AddMarkupContent(8, "<h3>Suggested rules</h3>\n        ");
        builder.AddMarkupContent(9, "<p class=\"note\">\n            Patterns in your own labelling: activity you've labelled the same way on several separate\n            occasions. Creating one labels matching past activity too; a manual label still wins.\n        </p>\n        ");
        builder.OpenElement(10, "table");
        builder.AddAttribute(11, "class", "segments");
        builder.AddMarkupContent(12, "<thead><tr><th>Rule</th><th>Why</th><th>Would label now</th><th></th></tr></thead>\n            ");
        builder.OpenElement(13, "tbody");
        // The foreach variable is a new variable on each pass, so each row's button lambdas
        // capture that row's own suggestion rather than the last one.
        foreach (var view in _suggested)
        {
            var suggestion = view.Suggestion;
            builder.OpenElement(14, "tr");

            builder.OpenElement(15, "td");
            builder.OpenElement(16, "strong");
            builder.AddContent(17, suggestion.LabelName);
            builder.CloseElement();
            builder.AddContent(18, " ");
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "pill");
            builder.AddContent(21, suggestion.Kind);
            builder.CloseElement();
            builder.AddMarkupContent(22, "<br>");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "note");
            builder.AddContent(25, Describe(suggestion.Predicate));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n");

            builder.OpenElement(27, "td");
            builder.AddAttribute(28, "class", "note");
            builder.AddContent(29, suggestion.Explanation);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");

            builder.OpenElement(31, "td");
            // WouldLabel comes from the service view, not from the suggestion; the text assumes it
            // counts unlabelled segments over the last 30 days.
            builder.AddContent(32, view.WouldLabel);
            builder.AddContent(33, " unlabelled segment(s) from the last 30 days");
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n");

            builder.OpenElement(35, "td");
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcceptSuggestion(suggestion)));
            builder.AddContent(38, "Create rule");
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n");
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "class", "secondary");
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissSuggestion(suggestion)));
            builder.AddContent(43, "Dismiss");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderNewRuleForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "panel");
        builder.AddMarkupContent(46, "<h3>New rule</h3>\n    ");

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "form-row");
        builder.AddMarkupContent(49, "<label>Rule name</label>");
        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "placeholder", "e.g. Contoso documents");
        builder.AddAttribute(52, "value", BindConverter.FormatValue(_name));
        // Binders write the field on the input's change event, not on each keystroke. CanCreate,
        // and so the button's disabled state, therefore only updates once the field commits its
        // value, for example when it loses focus.
        builder.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _name = value, _name));
        // This tells the renderer that the binder owns the "value" attribute, so the user's edits
        // are kept when the element is diffed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n    ");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "form-row");
        builder.AddMarkupContent(57, "<label>Process matches</label>");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "placeholder", "e.g. winword* (optional)");
        builder.AddAttribute(60, "value", BindConverter.FormatValue(_process));
        builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _process = value, _process));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(62, "\n    ");

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "form-row");
        builder.AddMarkupContent(65, "<label>Title matches</label>");
        builder.OpenElement(66, "input");
        builder.AddAttribute(67, "placeholder", "e.g. *contoso* (optional)");
        builder.AddAttribute(68, "value", BindConverter.FormatValue(_title));
        builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _title = value, _title));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n    ");

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "form-row");
        builder.AddMarkupContent(73, "<label>Domain matches</label>");
        builder.OpenElement(74, "input");
        builder.AddAttribute(75, "placeholder", "e.g. *.example.com (optional)");
        builder.AddAttribute(76, "value", BindConverter.FormatValue(_domain));
        builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _domain = value, _domain));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n    ");

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "form-row");
        builder.AddMarkupContent(81, "<label>Assign label</label>\n        ");
        builder.OpenElement(82, "select");
        builder.AddAttribute(83, "value", BindConverter.FormatValue(_labelId));
        builder.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _labelId = value, _labelId));
        builder.SetUpdatesAttributeName("value");
        // This placeholder option stands for no label. While it is selected, _labelId stays empty
        // and CanCreate is false.
        builder.OpenElement(85, "option");
        builder.AddAttribute(86, "value");
        builder.AddMarkupContent(87, "choose…");
        builder.CloseElement();
        foreach (var label in _labels)
        {
            builder.OpenElement(88, "option");
            // The option value is the label id, so the binder stores the id in _labelId and not
            // the shown "kind: name" text.
            builder.AddAttribute(89, "value", label.LabelId);
            builder.AddContent(90, label.Kind);
            builder.AddContent(91, ": ");
            builder.AddContent(92, label.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n        ");

        builder.OpenElement(94, "label");
        builder.OpenElement(95, "input");
        builder.AddAttribute(96, "type", "checkbox");
        builder.AddAttribute(97, "checked", BindConverter.FormatValue(_applyHistory));
        builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _applyHistory = value, _applyHistory));
        // For the checkbox, the binder updates "checked" instead of "value".
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(99, " apply to existing history");
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n        ");

        builder.OpenElement(101, "button");
        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
        // The button is rendered disabled when the form is incomplete, so Create does not check
        // CanCreate itself.
        builder.AddAttribute(103, "disabled", !CanCreate);
        builder.AddContent(104, "Create rule");
        builder.CloseElement();
        builder.CloseElement();

        if (_message is not null)
        {
            builder.OpenElement(105, "p");
            builder.AddAttribute(106, "class", "note");
            builder.AddContent(107, _message);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderExistingRules(RenderTreeBuilder builder)
    {
        builder.OpenElement(111, "table");
        builder.AddAttribute(112, "class", "segments");
        builder.AddMarkupContent(113, "<thead><tr><th>Name</th><th>Matches</th><th>Label</th><th>Scope</th><th>Enabled</th><th></th></tr></thead>\n        ");
        builder.OpenElement(114, "tbody");
        foreach (var rule in _rules)
        {
            builder.OpenElement(115, "tr");

            builder.OpenElement(116, "td");
            builder.AddContent(117, rule.Name);
            builder.CloseElement();
            builder.AddMarkupContent(118, "\n");

            builder.OpenElement(119, "td");
            builder.AddContent(120, Describe(rule.Predicate));
            builder.CloseElement();
            builder.AddMarkupContent(121, "\n");

            builder.OpenElement(122, "td");
            // If the rule's target label is no longer in the catalog, this shows "(deleted)"
            // instead of an id.
            builder.AddContent(123, LabelName(rule.TargetLabelId));
            builder.CloseElement();
            builder.AddMarkupContent(124, "\n");

            builder.OpenElement(125, "td");
            // Scope values are shown with underscores turned into spaces, for example "a_b"
            // becomes "a b".
            builder.AddContent(126, rule.Scope.Replace('_', ' '));
            builder.CloseElement();
            builder.AddMarkupContent(127, "\n");

            builder.OpenElement(128, "td");
            builder.AddContent(129, rule.Enabled ? "yes" : "no");
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n");

            builder.OpenElement(131, "td");
            builder.OpenElement(132, "button");
            builder.AddAttribute(133, "class", "secondary");
            // The new state is the opposite of the row's cached Enabled value, which Load keeps in
            // step with the store.
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(rule)));
            builder.AddContent(135, rule.Enabled ? "Disable" : "Enable");
            builder.CloseElement();
            builder.AddMarkupContent(136, "\n");
            builder.OpenElement(137, "button");
            builder.AddAttribute(138, "class", "secondary");
            builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(rule)));
            builder.AddContent(140, "Delete");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized() => Load();

    /// <summary>
    /// This re-reads all three lists from the service. Every mutating handler calls it so that
    /// rules, labels and suggestions stay consistent with each other.
    /// </summary>
    private void Load()
    {
        _rules = Labelling.Rules.GetRules();
        _labels = Labelling.Catalog.GetLabels();
        _suggested = Labelling.GetRuleSuggestions();
    }

    private void AcceptSuggestion(RuleSuggestion suggestion)
    {
        // The service returns how many past segments the new rule labelled. Load then drops the
        // accepted suggestion and shows the new rule.
        var labelled = Labelling.AcceptRuleSuggestion(suggestion);
        Load();
        _message = $"Rule created: {suggestion.Name}. It labelled {labelled} past segment(s).";
    }

    private void DismissSuggestion(RuleSuggestion suggestion)
    {
        Labelling.DismissRuleSuggestion(suggestion);
        Load();
        _message = "Suggestion dismissed — it won't be offered again.";
    }

    private void Create()
    {
        // Optional turns blank fields into null so that they are left out of the predicate. The
        // last two predicate slots are always null here, so this form never sets url or family
        // matching.
        var predicate = new RulePredicate(Optional(_process), Optional(_title), Optional(_domain), null, null);
        // Only the labelled count from the returned pair is used, and it is only reported when
        // history was applied.
        var (_, labelled) = Labelling.CreateRule(_name.Trim(), predicate, _labelId, _applyHistory);
        _message = _applyHistory
            ? $"Rule created and applied to {labelled} historical segment(s)."
            : "Rule created for future activity.";
        // The fields are cleared after the message is built. _applyHistory is kept on purpose.
        _name = _process = _title = _domain = "";
        _labelId = "";
        Load();
    }

    private void Toggle(ClassificationRule rule)
    {
        Labelling.Rules.SetEnabled(rule.RuleId, !rule.Enabled);
        Load();
    }

    private void Delete(ClassificationRule rule)
    {
        Labelling.Rules.DeleteRule(rule.RuleId);
        Load();
    }

    private string LabelName(string labelId) =>
        _labels.FirstOrDefault(l => l.LabelId == labelId)?.Name ?? "(deleted)";

    /// <summary>
    /// Whitespace-only input becomes null, and anything else is trimmed. For example, "  winword* "
    /// becomes "winword*".
    /// </summary>
    private static string? Optional(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// This joins each non-null pattern with " and ". For example, process "winword*" with domain
    /// "*.example.com" gives "process winword* and domain *.example.com". A predicate with no
    /// patterns gives an empty string.
    /// </summary>
    private static string Describe(RulePredicate predicate)
    {
        var parts = new List<string>();
        if (predicate.ProcessPattern is not null) parts.Add($"process {predicate.ProcessPattern}");
        if (predicate.TitlePattern is not null) parts.Add($"title {predicate.TitlePattern}");
        if (predicate.DomainPattern is not null) parts.Add($"domain {predicate.DomainPattern}");
        if (predicate.UrlPattern is not null) parts.Add($"url {predicate.UrlPattern}");
        if (predicate.ApplicationFamily is not null) parts.Add($"family {predicate.ApplicationFamily}");
        return string.Join(" and ", parts);
    }

    /// <summary>
    /// This attribute is applied to the page as Rules.InteractiveServerRenderMode. It makes the
    /// page run interactively on the server, which the onclick and onchange callbacks need in order
    /// to fire.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
