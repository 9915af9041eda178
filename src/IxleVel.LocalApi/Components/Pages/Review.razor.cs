/*
 * Blazor page that lists unlabelled activity groups from LabellingService and lets the user label,
 * dismiss or regroup each one. Every user action calls a service method and then Load, which
 * refetches the groups, the label catalogue and the rule-suggestion count and clears the status
 * message. Handlers that report a result therefore set _message after Load, or it would be wiped
 * straight away. After a group is labelled, the service may return a rule offer, which is kept in
 * _offer until it is accepted or dismissed. Per-group dropdown choices live in _manualChoice,
 * keyed by group key, and last across reloads.
 */
#pragma warning disable 1591

namespace IxleVel.LocalApi.Components.Pages
{
    using IxleVel.LocalApi.Services;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Json;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using IxleVel.Classification;
    using IxleVel.Agent.Core.Labelling;
    using IxleVel.SharedContracts;

    /// <summary>
    /// The render-mode attribute nested at the bottom of this class runs the page as interactive
    /// server-side, so the click and change handlers run on the server.
    /// </summary>
    [Route("/review")]
    [Review.InteractiveServerRenderMode]
    public class Review : Microsoft.AspNetCore.Components.ComponentBase
    {
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private LabellingService Labelling { get; set; }
        /// <summary>
        /// Look-back window in days, bound to the select in RenderLookBack. Changing it does not
        /// refetch by itself: the new value only takes effect when Refresh is clicked.
        /// </summary>
        private int Days { get; set; } = 7;
        /// <summary>
        /// Null until the first Load finishes, which the markup shows as "Loading…". An empty list
        /// means there is nothing to review.
        /// </summary>
        private IReadOnlyList<ReviewGroup> _groups;
        private IReadOnlyList<Label> _allLabels = Array.Empty<Label>();
        /// <summary>
        /// Maps a group key to the label id picked in that group's "Or label as" dropdown. An empty
        /// string means nothing is picked. Load only adds missing keys and never removes any, so a
        /// pick survives a refresh.
        /// </summary>
        private readonly Dictionary<string, string> _manualChoice = new();
        private string _message;
        /// <summary>
        /// Non-null while a "Make this a rule?" panel should show. It is set after an accept, and
        /// cleared by AcceptOffer or by "Not now".
        /// </summary>
        private IxleVel.Classification.RuleSuggestion _offer;
        private int _ruleSuggestionCount;

        /// <summary>
        /// Each integer passed to the builder is a fixed sequence number for that spot in the
        /// markup. Blazor diffs on these numbers, so a loop reuses the same numbers on every pass,
        /// and two different spots must never share one.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "IxleVel — review")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");
            builder.AddMarkupContent(4, "<h1>Label review</h1>\n");

            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "note");
            builder.AddMarkupContent(7, "\n    Unlabelled activity from the last ");
            builder.AddContent(8, this.Days);
            builder.AddMarkupContent(9, " days, grouped by what it looks like you were working\n    on. Every suggestion shows its reasons — accept one, pick something else, or dismiss.\n    Accepting labels the whole group. IxleVel learns from what you choose — and from what you\n    dismiss.\n");
            // Builds the link text with a plural suffix. A count of 1 gives "1 suggested rule",
            // and 3 gives "3 suggested rules".
            if (this._ruleSuggestionCount > 0)
            {
                builder.OpenElement(10, "a");
                builder.AddAttribute(11, "href", "/rules");
                builder.AddContent(12, this._ruleSuggestionCount);
                builder.AddContent(13, " suggested rule");
                builder.AddContent(14, this._ruleSuggestionCount == 1 ? "" : "s");
                builder.AddMarkupContent(15, " from your labelling →");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (this._offer is not null)
            {
                this.RenderOffer(builder);
            }

            this.RenderLookBack(builder);

            if (this._groups is null)
            {
                builder.AddMarkupContent(61, "<p>Loading…</p>");
            }
            else if (this._groups.Count == 0)
            {
                builder.AddMarkupContent(62, "<p class=\"empty\">Nothing waiting for review — all recent activity is labelled. 🎉</p>");
            }
            else
            {
                foreach (var review in this._groups)
                {
                    this.RenderGroup(builder, review);
                }
            }

            if (this._message is not null)
            {
                builder.OpenElement(135, "p");
                builder.AddAttribute(136, "class", "note");
                builder.AddContent(137, this._message);
                builder.CloseElement();
            }
        }

        private void RenderOffer(RenderTreeBuilder builder)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "panel offer");
            builder.AddMarkupContent(18, "<h3>Make this a rule?</h3>\n        ");
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "note");
            builder.AddContent(21, this._offer.Explanation);
            builder.AddContent(22, " A rule would label it automatically from now on, and label past activity too.");
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n        ");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "form-row");
            builder.OpenElement(26, "button");
            // AcceptOffer reads _offer itself rather than taking it as an argument, and it returns
            // early if the offer was already cleared.
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.AcceptOffer));
            builder.AddContent(28, "Create rule: ");
            builder.AddContent(29, this._offer.Name);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n            ");
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "secondary");
            // Only drops the offer locally and calls no service. The event callback then triggers
            // a re-render, which hides the panel.
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { this._offer = null; }));
            builder.AddContent(34, "Not now");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderLookBack(RenderTreeBuilder builder)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "form-row");
            builder.AddMarkupContent(37, "<label>Look back</label>\n    ");
            builder.OpenElement(38, "select");
            builder.AddAttribute(39, "value", BindConverter.FormatValue(this.Days));
            // The binder parses the option value as an int into Days. SetUpdatesAttributeName lets
            // Blazor keep the rendered value in step with the browser's selection.
            builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, value => this.Days = value, this.Days));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(41, "option");
            builder.AddAttribute(42, "value", "1");
            builder.AddContent(43, "today");
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n        ");
            builder.OpenElement(45, "option");
            builder.AddAttribute(46, "value", "3");
            builder.AddContent(47, "3 days");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n        ");
            builder.OpenElement(49, "option");
            builder.AddAttribute(50, "value", "7");
            builder.AddContent(51, "7 days");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n        ");
            builder.OpenElement(53, "option");
            builder.AddAttribute(54, "value", "14");
            builder.AddContent(55, "14 days");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n    ");
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "class", "secondary");
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.Load));
            builder.AddContent(60, "Refresh");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one group as a panel with these parts: a header with stats and a split toggle,
        /// one button per suggestion, the reasons behind them, and a manual label picker.
        /// </summary>
        private void RenderGroup(RenderTreeBuilder builder, ReviewGroup review)
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "panel");

            builder.OpenElement(65, "h3");
            builder.AddContent(66, review.Group.DisplayName);
            builder.AddMarkupContent(67, "\n                ");
            builder.OpenElement(68, "span");
            builder.AddAttribute(69, "class", "pill");
            builder.AddContent(70, review.Group.ProcessName);
            builder.CloseElement();
            builder.AddMarkupContent(71, "\n                ");
            builder.OpenElement(72, "span");
            builder.AddAttribute(73, "class", "pill");
            builder.AddContent(74, review.Group.Segments.Count);
            builder.AddContent(75, " segment(s)");
            builder.CloseElement();
            builder.AddMarkupContent(76, "\n                ");
            builder.OpenElement(77, "span");
            builder.AddAttribute(78, "class", "pill");
            builder.AddContent(79, FormatDuration(review.Group.TotalActiveSeconds));
            builder.AddContent(80, " active");
            builder.CloseElement();
            // A group shown per page offers to merge back into one group. A merged group that
            // spans more than one distinct page offers to split. A single-page group gets neither
            // button.
            if (review.Group.IsPage)
            {
                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "class", "link");
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { this.Split(review, false); }));
                builder.AddContent(84, "Group pages together");
                builder.CloseElement();
            }
            else if (review.Group.DistinctPages > 1)
            {
                builder.OpenElement(85, "button");
                builder.AddAttribute(86, "class", "link");
                builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { this.Split(review, true); }));
                builder.AddContent(88, "Separate its ");
                builder.AddContent(89, review.Group.DistinctPages);
                builder.AddContent(90, " pages");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (review.Candidates.Count == 0)
            {
                builder.AddMarkupContent(91, "<p class=\"note\">No suggestion — label it below to teach IxleVel.</p>");
            }
            else
            {
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "form-row");
                foreach (var candidate in review.Candidates)
                {
                    builder.OpenElement(94, "button");
                    // The lambda captures the loop's candidate, so each button accepts its own
                    // suggestion.
                    builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { this.Accept(review, candidate); }));
                    builder.AddContent(96, candidate.LabelName);
                    builder.AddContent(97, " (");
                    builder.AddContent(98, candidate.Kind);
                    builder.AddMarkupContent(99, ") — ");
                    // Confidence is scaled to a percentage and truncated toward zero, so 0.876
                    // shows as 87%.
                    builder.AddContent(100, (int)(candidate.Confidence * 100d));
                    builder.AddMarkupContent(101, "%\n                        ");
                    builder.CloseElement();
                }
                builder.OpenElement(102, "button");
                builder.AddAttribute(103, "class", "secondary");
                builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { this.Reject(review); }));
                builder.AddContent(105, "Dismiss suggestions");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(106, "\n                ");
                builder.OpenElement(107, "details");
                builder.AddMarkupContent(108, "<summary class=\"note\">Why these suggestions?</summary>\n                    ");
                builder.OpenElement(109, "ul");
                builder.AddAttribute(110, "class", "note");
                // Lists one bullet per source of each candidate. A candidate backed by several
                // sources appears several times, once with each explanation.
                foreach (var candidate in review.Candidates)
                {
                    foreach (var source in candidate.Sources)
                    {
                        builder.OpenElement(111, "li");
                        builder.OpenElement(112, "strong");
                        builder.AddContent(113, candidate.LabelName);
                        builder.CloseElement();
                        builder.AddContent(114, ": ");
                        builder.AddContent(115, source.Explanation);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "form-row");
            builder.AddMarkupContent(118, "<label>Or label as</label>\n                ");
            builder.OpenElement(119, "select");
            // The indexer would throw for an unknown key. It works here because Load adds an entry
            // for every group it returns before any render.
            builder.AddAttribute(120, "value", BindConverter.FormatValue(this._manualChoice[review.Group.Key]));
            builder.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, value => this._manualChoice[review.Group.Key] = value, this._manualChoice[review.Group.Key]));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(122, "option");
            // The placeholder option stands for the "" default choice. While it is selected,
            // ManualChoice returns empty and the Apply button below stays disabled.
            builder.AddAttribute(123, "value");
            builder.AddMarkupContent(124, "choose…");
            builder.CloseElement();
            // Labels are shown in optgroups by Kind. GroupBy keeps the order in which each kind
            // first appears in the catalogue.
            foreach (var kindGroup in this._allLabels.GroupBy(label => label.Kind))
            {
                builder.OpenElement(125, "optgroup");
                builder.AddAttribute(126, "label", kindGroup.Key);
                foreach (var label in kindGroup)
                {
                    builder.OpenElement(127, "option");
                    builder.AddAttribute(128, "value", label.LabelId);
                    builder.AddContent(129, label.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n                ");
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { this.AcceptManual(review); }));
            builder.AddAttribute(133, "disabled", string.IsNullOrEmpty(this.ManualChoice(review)));
            builder.AddContent(134, "Apply to group");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Runs one synchronous load before the first render. This is why _groups is normally
        /// already set when the page first renders.
        /// </summary>
        protected override void OnInitialized() => Load();

        private void Load()
        {
            // Replaces all page data in place. Clearing _message here is why every caller sets its
            // own message only after calling Load.
            this._groups = this.Labelling.GetReviewGroups(this.Days, 30);
            this._allLabels = this.Labelling.Catalog.GetLabels(null, false);
            this._ruleSuggestionCount = this.Labelling.GetRuleSuggestions().Count;
            this._message = null;
            foreach (var review in this._groups)
            {
                // TryAdd leaves an existing pick untouched, so the seed only fills groups that are
                // new to this page instance.
                this._manualChoice.TryAdd(review.Group.Key, "");
            }
        }

        /// <summary>
        /// Falls back to "" for an unknown key, unlike the indexer used in the markup, so the
        /// disabled check and AcceptManual never throw.
        /// </summary>
        private string ManualChoice(ReviewGroup review) => this._manualChoice.TryGetValue(review.Group.Key, out var choice) ? choice : "";

        private void Accept(ReviewGroup review, SuggestionCandidate candidate)
        {
            // If the candidate cannot be turned into a label id, the click does nothing at all: no
            // message is shown and no reload happens.
            var labelId = this.Labelling.ResolveCandidateLabel(candidate);
            if (labelId is null)
            {
                return;
            }

            // AcceptGroup returns how many segments it labelled, which goes into the message. The
            // rule offer is then built from the group's first segment and the chosen label id,
            // using the review object captured before the reload.
            var labelled = this.Labelling.AcceptGroup(review, labelId, candidate.LabelName);
            this.Load();
            this._message = $"Labelled {labelled} segment(s) as {candidate.LabelName}.";
            this._offer = this.Labelling.RuleOfferFor(review.Group.Segments[0], labelId);
        }

        private void AcceptManual(ReviewGroup review)
        {
            // The guard below covers a click that arrives with no pick, even though the button is
            // disabled in that state.
            var labelId = this.ManualChoice(review);
            if (labelId.Length == 0)
            {
                return;
            }

            // Passes null as the display name, unlike Accept, so the message cannot name the label
            // and only gives a count.
            var labelled = this.Labelling.AcceptGroup(review, labelId, null);
            this.Load();
            this._message = $"Labelled {labelled} segment(s).";
            this._offer = this.Labelling.RuleOfferFor(review.Group.Segments[0], labelId);
        }

        private void AcceptOffer()
        {
            if (this._offer is null)
            {
                return;
            }

            // The service returns how many past segments the new rule labelled. The offer's name
            // is copied out before _offer is cleared, so the message can still show it.
            var backfilled = this.Labelling.AcceptRuleSuggestion(this._offer);
            var name = this._offer.Name;
            this.Load();
            this._offer = null;
            this._message = $"Rule created: {name}. It labelled {backfilled} past segment(s) and will label new activity automatically.";
        }

        /// <summary>
        /// Stores the split or merge preference for the group. The reload then fetches groups that
        /// reflect the new choice.
        /// </summary>
        private void Split(ReviewGroup review, bool split)
        {
            this.Labelling.SetReviewSplit(review.Group, split);
            this.Load();
        }

        private void Reject(ReviewGroup review)
        {
            // The message shown after this assumes the rejection lowers the ranking of these
            // suggestions for similar activity from now on.
            this.Labelling.RejectGroup(review);
            this.Load();
            this._message = "Suggestions dismissed — they'll rank lower for this activity from now on.";
        }

        /// <summary>
        /// Shows whole hours and minutes, whole minutes, or seconds. Leftover seconds are dropped
        /// above a minute. For example, 3725 gives "1h 2m", 125 gives "2m", and 45 gives "45s".
        /// </summary>
        private static string FormatDuration(int seconds) => seconds >= 3600 ? $"{seconds / 3600}h {seconds % 3600 / 60}m" : seconds >= 60 ? $"{seconds / 60}m" : $"{seconds}s";

        /// <summary>
        /// Used on the class as Review.InteractiveServerRenderMode, and supplies
        /// RenderMode.InteractiveServer as the page's render mode.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
