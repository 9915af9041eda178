using System.Text.Json;
using IxleVel.Agent.Core.Models;
using IxleVel.Privacy;
using IxleVel.SharedContracts;

namespace IxleVel.Tests.Contracts;

public class EnvelopeTests
{
    [Fact]
    public void Envelope_from_a_segment_keeps_its_wire_shape_and_leaks_no_context()
    {
        // Tuesday 09:00 on this machine's clock, stored as UTC like the store does.
        var started = new DateTimeOffset(new DateTime(2025, 3, 4, 9, 0, 0, DateTimeKind.Local)).ToUniversalTime();
        // 400 active and 20 idle seconds over a 7-minute span: the duration falls in
        // 5_to_10_minutes and the idle ratio is low.
        var segment = new ActivitySegment
        {
            SegmentId = Guid.NewGuid(),
            Kind = SegmentKind.Active,
            StartedAt = started,
            EndedAt = started.AddMinutes(7),
            ActiveSeconds = 400,
            IdleSeconds = 20,
            PreviousProcessName = "WINWORD.EXE",
            Context = new ForegroundContext
            {
                ProcessName = "chrome.exe",
                ApplicationName = "Google Chrome",
                ApplicationFamily = "browser",
                WindowTitle = "Q3 board pack - Acme Holdings - Google Chrome",
                Domain = "intranet.acme.example",
                NormalisedUrl = "https://intranet.acme.example/board/q3?token=abc",
                ResourceName = "Q3 board pack",
            },
            Input = new InputCounts { KeyEvents = 30, PrintableKeyEvents = 25, BackspaceEvents = 2, ClickEvents = 10, ScrollEvents = 100 },
        };

        // The tokens are passed through unchanged and appear verbatim in the output.
        var envelope = EnvelopeFeatureExtractor.Extract(segment, new EnvelopeExtractionContext
        {
            TenantPseudonym = new SafeToken("tenant_fd8d16241889d77c8f46"),
            SequenceId = new SafeToken("seq_11111111222233334444"),
        });
        string json = JsonSerializer.Serialize(envelope);

        // Each string occurs in the segment's context; none may survive in any casing, including
        // the URL's query.
        foreach (var leak in new[] { "acme", "chrome", "board", "winword", "https", "token=" })
            Assert.DoesNotContain(leak, json, StringComparison.OrdinalIgnoreCase);
        // The exact JSON pins names, order and buckets. The previous family comes from
        // WINWORD.EXE, and the next family is unknown because there is no following segment.
        Assert.Equal(
            "{\"schema_version\":\"1.0\",\"privacy_transform_version\":\"1.0\",\"tenant_pseudonym\":\"tenant_fd8d16241889d77c8f46\","
            + $"\"device_cohort\":\"{DeviceCohorts.CurrentName}\",\"sequence_id\":\"seq_11111111222233334444\","
            + "\"time\":{\"day_type\":\"weekday\",\"time_of_day_bucket\":\"morning\",\"duration_bucket\":\"5_to_10_minutes\"},"
            + "\"application\":{\"family\":\"browser\",\"interaction_mode\":\"browsing\"},"
            + "\"context\":{\"resource_type\":\"web_page\",\"file_type\":null,\"route_shape_class\":null,\"resource_revisit_bucket\":\"first_visit\"},"
            + "\"interaction\":{\"typing_intensity_bucket\":\"low\",\"correction_ratio_bucket\":\"low\",\"click_intensity_bucket\":\"low\",\"scroll_intensity_bucket\":\"medium\",\"idle_ratio_bucket\":\"low\"},"
            + "\"sequence\":{\"previous_activity_family\":\"word_processor\",\"next_activity_family\":\"unknown\",\"switch_frequency_bucket\":\"low\",\"focus_duration_bucket\":\"medium\"},"
            + "\"label\":{\"activity_type\":null,\"tenant_task_class\":null,\"shared_label_eligible\":false,\"label_source\":\"manual\",\"label_confidence\":null},"
            + "\"privacy\":{\"risk_score_bucket\":\"low\",\"generalisation_level\":0,\"privacy_budget_version\":\"v1\",\"rare_features_suppressed\":false}}",
            json);
    }
}
