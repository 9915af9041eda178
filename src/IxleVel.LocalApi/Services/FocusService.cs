using IxleVel.Agent.Core.Models;
using IxleVel.LocalStore;

namespace IxleVel.LocalApi.Services;

/// <summary>
/// Focus-and-distraction intelligence computed on the stored day.
/// Deterministic, app-level, no AI.
/// </summary>
public sealed class FocusService {
	private readonly SegmentRepository segments;

	public FocusService(SegmentRepository segments) {
		this.segments = segments;
	}

	// A return to a task counts only if we come back within this window.
	private static readonly TimeSpan ReturnWindow = TimeSpan.FromMinutes(10);
	// Under this an app switch is "rapid" (flicking between two things).
	private static readonly TimeSpan RapidSwitchThreshold = TimeSpan.FromSeconds(30);

	public FocusReportDto GetReport(DateOnly day) {
		TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(day.ToDateTime(TimeOnly.MinValue));
		List<ActivitySegment> ordered = segments.GetSegmentsForDay(day, offset).OrderBy(s => s.StartedAt).ToList();

		// the trackable activity (edits/commits aren't a "current window")
		List<ActivitySegment> active = ordered.Where(s => s.Kind == SegmentKind.Active && s.Context is not null).ToList();

		// --- coalesced focus blocks: consecutive active time in the same process ---
		List<FocusBlockDto> blocks = new();
		foreach (ActivitySegment s in active) {
			FocusBlockDto? last = blocks.Count > 0 ? blocks[^1] : null;
			if (last is not null && last.ProcessName == s.Context!.ProcessName && s.StartedAt.ToLocalTime() - last.EndLocal <= TimeSpan.FromSeconds(1)) {
				blocks[^1] = last with {
					EndLocal = s.EndedAt.ToLocalTime(),
					ActiveSeconds = last.ActiveSeconds + s.ActiveSeconds,
					SegmentCount = last.SegmentCount + 1
				};
			} else {
				blocks.Add(new FocusBlockDto(s.StartedAt.ToLocalTime(), s.EndedAt.ToLocalTime(), s.Context!.ProcessName, s.Context.ApplicationFamily, s.ActiveSeconds, 1));
			}
		}

		// --- context switching ---
		int switches = active.Count(s => s.EndReason == "app_change");
		int rapid = active.Count(s => s.EndReason == "app_change" && s.EndedAt - s.StartedAt < RapidSwitchThreshold);

		// --- return-to-task patterns: per process, leave it and come back soon ---
		Dictionary<string, (int departures, int returns, List<int> away)> perProcess = new();
		for (int i = 0; i < active.Count - 1; i++) {
			ActivitySegment cur = active[i];
			string process = cur.Context!.ProcessName;
			if (active[i + 1].Context!.ProcessName == process) continue; // not a departure (adjacent same process)
			(int departures, int returns, List<int> away) stat = perProcess.TryGetValue(process, out (int, int, List<int>) v) ? v : (0, 0, new List<int>());
			stat.departures++;
			// the next occurrence of this process starting within the window after leaving it
			ActivitySegment? back = active.Skip(i + 1).FirstOrDefault(s => s.Context!.ProcessName == process && s.StartedAt - cur.EndedAt <= ReturnWindow);
			if (back is not null) {
				stat.returns++;
				stat.away.Add((int)(back.StartedAt - cur.EndedAt).TotalSeconds);
			}
			perProcess[process] = stat;
		}

		// --- repeated distractions: short trips off the tracked task, grouped by what you visited ---
		List<string> distractions = new();
		for (int i = 1; i < active.Count; i++) {
			ActivitySegment cur = active[i];
			if (cur.EndedAt - cur.StartedAt < TimeSpan.FromMinutes(2) && cur.Context!.ProcessName != active[i - 1].Context!.ProcessName)
				distractions.Add(cur.Context!.ProcessName);
		}

		List<int> blockSeconds = blocks.Select(b => b.ActiveSeconds).OrderBy(x => x).ToList();
		return new FocusReportDto(
			day,
			switches,
			rapid,
			blockSeconds.Count > 0 ? blockSeconds[^1] : 0,
			blockSeconds.Count > 0 ? blockSeconds[blockSeconds.Count / 2] : 0,
			blocks.Where(b => b.ActiveSeconds >= 60).OrderByDescending(b => b.ActiveSeconds).Take(20).ToList(),
			perProcess.Where(kv => kv.Value.departures >= 2)
				.Select(kv => new ReturnToTaskDto(kv.Key, kv.Value.departures, kv.Value.returns, kv.Value.away.Count > 0 ? kv.Value.away.OrderBy(x => x).ElementAt(kv.Value.away.Count / 2) : 0))
				.OrderByDescending(r => r.Departures).Take(10).ToList(),
			distractions.GroupBy(p => p).OrderByDescending(g => g.Count()).Take(5).Select(g => $"{g.Key} ({g.Count()}×)").ToList());
	}
}

public sealed record SegmentLabelDto(string AssignmentId, string LabelId, IxleVel.Agent.Core.Labelling.LabelKind Kind, string Name, string Provenance);

public sealed record ReviewGroup(IxleVel.Classification.SegmentGroup Group, IReadOnlyList<IxleVel.Classification.SuggestionCandidate> Candidates);
