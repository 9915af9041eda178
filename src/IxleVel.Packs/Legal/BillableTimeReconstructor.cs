/*
 * Turns tracked activity segments into draft time entries and reports idle gaps between them.
 * Reconstruct drops empty or zero-length segments, sorts the rest by start, and merges neighbours
 * that share matter and activity and lie close enough. BuildEntry turns each merged block into one
 * entry, rounding active time up to billing units. FindGaps then scans the finished entries for
 * uncovered time, and the totals are summed from the entries.
 */
namespace IxleVel.Packs.Legal;

public sealed record DraftTimeEntry(string? MatterId, string ActivityType, DateTimeOffset Start, DateTimeOffset End, int Units, double Hours, string Narrative, bool Billable, IReadOnlyList<Guid> SegmentIds);
public sealed record TimeGap(DateTimeOffset Start, DateTimeOffset End, int Minutes);
public sealed record ReconstructionResult(IReadOnlyList<DraftTimeEntry> Entries, IReadOnlyList<TimeGap> Gaps, double BillableHours, double TotalHours);
/// <summary>
/// Defaults: merge across up to 300 s idle, ignore gaps under 360 s, and bill in 360 s units, i.e.
/// tenths of an hour.
/// </summary>
public sealed record ReconstructionOptions{public int MergeGapSeconds{get;init;}public int MinGapSeconds{get;init;}public int BillingUnitSeconds{get;init;}public IReadOnlySet<string> NonBillableActivities{get;init;}public ReconstructionOptions(){MergeGapSeconds=300;MinGapSeconds=360;BillingUnitSeconds=360;NonBillableActivities=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"billing_admin","administration","unknown"};}}

public static class BillableTimeReconstructor
{
    private static readonly IReadOnlyDictionary<string,string> Narratives=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["document_drafting"]="Drafting and revising documents",["legal_research"]="Legal research",["court_filing"]="Court filing / e-filing",["discovery_review"]="Document review",["email"]="Correspondence",["client_communication"]="Client correspondence",["meeting"]="Meeting / attendance",["review"]="Review",["reading"]="Reviewing materials",["communication"]="Correspondence",["billing_admin"]="File and billing administration",["administration"]="Administration"};
    public static ReconstructionResult Reconstruct(IReadOnlyList<ReconstructionInput> inputs, ReconstructionOptions? options=null)
    {
        options??=new ReconstructionOptions();
        var ordered=inputs.Where(i=>i.ActiveSeconds>0&&i.End>i.Start).OrderBy(i=>i.Start).ToList();
        var entries=new List<DraftTimeEntry>();
        List<ReconstructionInput>? block=null;
        // Resets block to null so the next item starts a new block; also runs after the loop to
        // emit the last block.
        void Flush(){if(block is not null&&block.Count>0)entries.Add(BuildEntry(block,options));block=null;}
        foreach(var item in ordered){
            // An overlapping segment gives a negative gap, which still counts as close.
            if(block is not null&&block.Count>0){var last=block[^1];var sameMatter=string.Equals(last.MatterId,item.MatterId,StringComparison.OrdinalIgnoreCase)&&string.Equals(last.ActivityType,item.ActivityType,StringComparison.OrdinalIgnoreCase);var close=(item.Start-last.End).TotalSeconds<=options.MergeGapSeconds;if(!sameMatter||!close)Flush();}
            block??=new();block.Add(item);}
        Flush();
        var gaps=FindGaps(entries,options);
        double billable=Math.Round(entries.Where(e=>e.Billable).Sum(e=>e.Hours),1),total=Math.Round(entries.Sum(e=>e.Hours),1);
        return new ReconstructionResult(entries,gaps,billable,total);
    }
    private static DraftTimeEntry BuildEntry(List<ReconstructionInput> block,ReconstructionOptions options)
    {
        // Units come from summed active seconds, not the wall-clock span; e.g. 700 s at 360 s per
        // unit gives ceil(1.94)=2 units, 0.2 hours, and any positive time bills at least one unit.
        int active=block.Sum(b=>b.ActiveSeconds),units=Math.Max(1,(int)Math.Ceiling(active/(double)options.BillingUnitSeconds));
        double hours=Math.Round(units*(options.BillingUnitSeconds/3600.0),2);
        // The first segment alone sets matter and activity; an entry without a matter is never
        // billable.
        var first=block[0];var activity=first.ActivityType??"unknown";bool billable=first.MatterId is not null&&!options.NonBillableActivities!.Contains(activity);
        return new DraftTimeEntry(first.MatterId,activity,first.Start,block[^1].End,units,hours,NarrativeFor(activity),billable,block.Select(b=>b.SegmentId).ToList());
    }
    private static List<TimeGap> FindGaps(List<DraftTimeEntry> entries,ReconstructionOptions options)
    {
        var gaps=new List<TimeGap>();
        // past keeps the latest end seen, so an entry nested in an earlier one makes no false gap;
        // e.g. past 10:00 and next start 10:08 gives 480 s, reported as 8 minutes.
        var past=entries.Count>0?entries[0].End:default;
        for(int i=1;i<entries.Count;i++){var future=entries[i].Start;double seconds=(future-past).TotalSeconds;if(seconds>=options.MinGapSeconds)gaps.Add(new TimeGap(past,future,(int)Math.Round(seconds/60)));if(entries[i].End>past)past=entries[i].End;}
        return gaps;
    }
    /// <summary>
    /// Unmapped types fall back to their own text, e.g. tax_filing becomes Tax filing.
    /// </summary>
    private static string NarrativeFor(string activityType)=>Narratives.TryGetValue(activityType,out string? text)?text:Capitalise(activityType.Replace('_',' '));
    private static string Capitalise(string text)=>string.IsNullOrEmpty(text)?text:char.ToUpperInvariant(text[0])+text[1..];
}
