/*
 * Defines the classification levels and the coarse, bucketed enums that contract types share, plus
 * the action names a vault record can carry. Each bucket enum has a DataClassification attribute
 * stating how far its values may travel. Each also has a System.Text.Json string converter, so
 * values cross the wire as the snake_case names given per member rather than as integers. The
 * attribute only records a level and nothing here reads or enforces it, so whatever checks
 * classifications depends on every type being tagged correctly.
 */
using System.Text.Json.Serialization;

namespace IxleVel.SharedContracts;

/// <summary>
/// Values follow declaration order, from 0 for Forbidden to 5 for SharedModelEligible, so inserting
/// or reordering members shifts the numbers seen by any code that compares levels or stores them as
/// integers. This enum has no string converter, so with default serializer options it is written as
/// its number, unlike the bucket enums below.
/// </summary>
public enum DataClassification
{
    Forbidden,
    LocalSecret,
    LocalPersonal,
    TenantPseudonymous,
    CloudAggregate,
    SharedModelEligible
}

/// <summary>Marks how far a contract type or field may travel (<see cref="DataClassification"/>).</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Property)]
public sealed class DataClassificationAttribute(DataClassification level) : Attribute
{
    /// <summary>
    /// Set once from the primary-constructor argument and read-only afterwards. AttributeUsage
    /// leaves AllowMultiple at its default of false, so a type or property carries at most one
    /// level.
    /// </summary>
    public DataClassification Level { get; } = level;
}

/// <summary>
/// For every enum tagged this way, the converter writes each member as its JsonStringEnumMemberName
/// value and reads those names back. An unlisted string fails with a JsonException, and the
/// converter's default settings still accept plain integers on read.
/// </summary>
[DataClassification(DataClassification.SharedModelEligible)]
[JsonConverter(typeof(JsonStringEnumConverter<InteractionMode>))]
public enum InteractionMode
{
    [JsonStringEnumMemberName("document_editing")]
    DocumentEditing,

    [JsonStringEnumMemberName("document_reading")]
    DocumentReading,

    [JsonStringEnumMemberName("browsing")]
    Browsing,

    [JsonStringEnumMemberName("searching")]
    Searching,

    [JsonStringEnumMemberName("coding")]
    Coding,

    [JsonStringEnumMemberName("communicating")]
    Communicating,

    [JsonStringEnumMemberName("record_navigation")]
    RecordNavigation,

    [JsonStringEnumMemberName("presenting")]
    Presenting,

    [JsonStringEnumMemberName("waiting")]
    Waiting,

    [JsonStringEnumMemberName("unknown")]
    Unknown
}

[DataClassification(DataClassification.SharedModelEligible)]
[JsonConverter(typeof(JsonStringEnumConverter<FileType>))]
public enum FileType
{
    [JsonStringEnumMemberName("docx")]
    Docx,

    [JsonStringEnumMemberName("doc")]
    Doc,

    [JsonStringEnumMemberName("xlsx")]
    Xlsx,

    [JsonStringEnumMemberName("xls")]
    Xls,

    [JsonStringEnumMemberName("pptx")]
    Pptx,

    [JsonStringEnumMemberName("pdf")]
    Pdf,

    [JsonStringEnumMemberName("txt")]
    Txt,

    [JsonStringEnumMemberName("md")]
    Md,

    [JsonStringEnumMemberName("cs")]
    Cs,

    [JsonStringEnumMemberName("py")]
    Py,

    [JsonStringEnumMemberName("js")]
    Js,

    [JsonStringEnumMemberName("ts")]
    Ts,

    [JsonStringEnumMemberName("html")]
    Html,

    [JsonStringEnumMemberName("css")]
    Css,

    [JsonStringEnumMemberName("json")]
    Json,

    [JsonStringEnumMemberName("sql")]
    Sql,

    [JsonStringEnumMemberName("csv")]
    Csv,

    [JsonStringEnumMemberName("other")]
    Other
}

/// <summary>
/// Wire names such as "1_to_5_minutes" start with digits and cannot be C# identifiers, so only the
/// attribute fixes the JSON form. Renaming a member leaves the payload unchanged, but editing a
/// name string breaks reading of stored data.
/// </summary>
[DataClassification(DataClassification.SharedModelEligible)]
[JsonConverter(typeof(JsonStringEnumConverter<DurationBucket>))]
public enum DurationBucket
{
    [JsonStringEnumMemberName("under_1_minute")]
    Under1Minute,

    [JsonStringEnumMemberName("1_to_5_minutes")]
    From1To5Minutes,

    [JsonStringEnumMemberName("5_to_10_minutes")]
    From5To10Minutes,

    [JsonStringEnumMemberName("10_to_30_minutes")]
    From10To30Minutes,

    [JsonStringEnumMemberName("30_to_60_minutes")]
    From30To60Minutes,

    [JsonStringEnumMemberName("over_60_minutes")]
    Over60Minutes
}

[DataClassification(DataClassification.SharedModelEligible)]
[JsonConverter(typeof(JsonStringEnumConverter<FocusDurationBucket>))]
public enum FocusDurationBucket
{
    [JsonStringEnumMemberName("short")]
    Short,

    [JsonStringEnumMemberName("medium")]
    Medium,

    [JsonStringEnumMemberName("long")]
    Long
}

[DataClassification(DataClassification.SharedModelEligible)]
[JsonConverter(typeof(JsonStringEnumConverter<ResourceRevisitBucket>))]
public enum ResourceRevisitBucket
{
    [JsonStringEnumMemberName("first_visit")]
    FirstVisit,

    [JsonStringEnumMemberName("occasional")]
    Occasional,

    [JsonStringEnumMemberName("frequent")]
    Frequent
}

[DataClassification(DataClassification.SharedModelEligible)]
[JsonConverter(typeof(JsonStringEnumConverter<SwitchFrequencyBucket>))]
public enum SwitchFrequencyBucket
{
    /// <summary>
    /// The first member is the default, so an unset SwitchFrequencyBucket reads as Low rather than
    /// a distinct "no value" state.
    /// </summary>
    [JsonStringEnumMemberName("low")]
    Low,

    [JsonStringEnumMemberName("medium")]
    Medium,

    [JsonStringEnumMemberName("high")]
    High
}

[DataClassification(DataClassification.SharedModelEligible)]
[JsonConverter(typeof(JsonStringEnumConverter<IntensityBucket>))]
public enum IntensityBucket
{
    /// <summary>
    /// Unlike the three-level buckets, this one starts with an explicit None, so
    /// default(IntensityBucket) is None with value 0.
    /// </summary>
    [JsonStringEnumMemberName("none")]
    None,

    [JsonStringEnumMemberName("low")]
    Low,

    [JsonStringEnumMemberName("medium")]
    Medium,

    [JsonStringEnumMemberName("high")]
    High
}

[DataClassification(DataClassification.SharedModelEligible)]
[JsonConverter(typeof(JsonStringEnumConverter<DayType>))]
public enum DayType
{
    [JsonStringEnumMemberName("weekday")]
    Weekday,

    [JsonStringEnumMemberName("weekend")]
    Weekend
}

[DataClassification(DataClassification.SharedModelEligible)]
[JsonConverter(typeof(JsonStringEnumConverter<TimeOfDayBucket>))]
public enum TimeOfDayBucket
{
    [JsonStringEnumMemberName("early_morning")]
    EarlyMorning,

    [JsonStringEnumMemberName("morning")]
    Morning,

    [JsonStringEnumMemberName("midday")]
    Midday,

    [JsonStringEnumMemberName("afternoon")]
    Afternoon,

    [JsonStringEnumMemberName("evening")]
    Evening,

    [JsonStringEnumMemberName("night")]
    Night
}

/// <summary>
/// Tagged CloudAggregate rather than SharedModelEligible, as are ApplicationFamily, LabelSource,
/// RiskScoreBucket and PrivacyBudgetVersion. The other bucket enums in this file carry the wider
/// level.
/// </summary>
[DataClassification(DataClassification.CloudAggregate)]
[JsonConverter(typeof(JsonStringEnumConverter<DeviceCohort>))]
public enum DeviceCohort
{
    [JsonStringEnumMemberName("windows_desktop")]
    WindowsDesktop,

    /// <summary>
    /// The member is named MacDesktop but its JSON name is "macos_desktop", so code that matches
    /// the serialized string must use the latter.
    /// </summary>
    [JsonStringEnumMemberName("macos_desktop")]
    MacDesktop
}

[DataClassification(DataClassification.CloudAggregate)]
[JsonConverter(typeof(JsonStringEnumConverter<ApplicationFamily>))]
public enum ApplicationFamily
{
    [JsonStringEnumMemberName("word_processor")]
    WordProcessor,

    [JsonStringEnumMemberName("spreadsheet")]
    Spreadsheet,

    [JsonStringEnumMemberName("presentation")]
    Presentation,

    [JsonStringEnumMemberName("email")]
    Email,

    [JsonStringEnumMemberName("browser")]
    Browser,

    [JsonStringEnumMemberName("ide")]
    Ide,

    [JsonStringEnumMemberName("terminal")]
    Terminal,

    [JsonStringEnumMemberName("communication")]
    Communication,

    [JsonStringEnumMemberName("crm")]
    Crm,

    [JsonStringEnumMemberName("file_manager")]
    FileManager,

    [JsonStringEnumMemberName("pdf_reader")]
    PdfReader,

    [JsonStringEnumMemberName("remote_desktop")]
    RemoteDesktop,

    [JsonStringEnumMemberName("other_specialist_application")]
    OtherSpecialistApplication,

    [JsonStringEnumMemberName("unknown")]
    Unknown
}

/// <summary>
/// Tagged SharedModelEligible even though the neighbouring ApplicationFamily is CloudAggregate, so
/// the two levels differ on types describing similar activity.
/// </summary>
[DataClassification(DataClassification.SharedModelEligible)]
[JsonConverter(typeof(JsonStringEnumConverter<ResourceType>))]
public enum ResourceType
{
    [JsonStringEnumMemberName("document")]
    Document,

    [JsonStringEnumMemberName("web_page")]
    WebPage,

    [JsonStringEnumMemberName("email_thread")]
    EmailThread,

    [JsonStringEnumMemberName("code_file")]
    CodeFile,

    [JsonStringEnumMemberName("spreadsheet")]
    Spreadsheet,

    [JsonStringEnumMemberName("meeting")]
    Meeting,

    [JsonStringEnumMemberName("record")]
    Record,

    [JsonStringEnumMemberName("unknown")]
    Unknown
}

[DataClassification(DataClassification.CloudAggregate)]
[JsonConverter(typeof(JsonStringEnumConverter<LabelSource>))]
public enum LabelSource
{
    [JsonStringEnumMemberName("manual")]
    Manual,

    [JsonStringEnumMemberName("manual_bulk")]
    ManualBulk,

    [JsonStringEnumMemberName("user_rule")]
    UserRule,

    [JsonStringEnumMemberName("tenant_rule")]
    TenantRule,

    [JsonStringEnumMemberName("local_model")]
    LocalModel,

    [JsonStringEnumMemberName("cloud_model")]
    CloudModel,

    [JsonStringEnumMemberName("calendar_inference")]
    CalendarInference,

    [JsonStringEnumMemberName("integration_inference")]
    IntegrationInference
}

[DataClassification(DataClassification.CloudAggregate)]
[JsonConverter(typeof(JsonStringEnumConverter<RiskScoreBucket>))]
public enum RiskScoreBucket
{
    [JsonStringEnumMemberName("low")]
    Low,

    [JsonStringEnumMemberName("medium")]
    Medium,

    [JsonStringEnumMemberName("high")]
    High
}

/// <summary>
/// None comes first, so an unset value defaults to None. A new version should be appended with its
/// own wire name so existing "v1" payloads still read.
/// </summary>
[DataClassification(DataClassification.CloudAggregate)]
[JsonConverter(typeof(JsonStringEnumConverter<PrivacyBudgetVersion>))]
public enum PrivacyBudgetVersion
{
    [JsonStringEnumMemberName("none")]
    None,

    [JsonStringEnumMemberName("v1")]
    V1
}

/// <summary>
/// Plain strings rather than an enum, and carrying no classification attribute. Because they are
/// const, their values are compiled into calling assemblies, so changing one means rebuilding those
/// assemblies. Stored records written with the old string would also stop matching.
/// </summary>
public static class VaultActions
{
    public const string Genesis = "genesis";
    public const string Add = "add";
    public const string Remove = "remove";
}
