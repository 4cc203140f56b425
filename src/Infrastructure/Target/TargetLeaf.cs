/*
 * Model types that the JSON entries of a target archive deserialize into, all init-only so the
 * deserializer fills them once and later code only reads them. A TargetLeaf wraps one
 * TargetComponent, which carries the component's connectors, group declarations, files, IO
 * configuration with its channels, and internal types. PredefList and MetadataInfo match the
 * shapes of the source_files.json and metadata.json entries that the tests use. Properties marked
 * required make System.Text.Json reject an entry that lacks them, and the loader turns that into a
 * SourceGeneratorException.
 */
using System.Text.Json;

namespace SourceGenerator.Infrastructure.Target
{

    /// <summary>
    /// One component description of the target, read from a content/*.json entry.
    /// </summary>
    public sealed class TargetLeaf
    {
        public required TargetComponent Component { get; init; }
        /// <summary>
        /// Optional extra groups: when the example's di4 leaf adds inputs here, GetGroupsByID
        /// reports both inputs and io for di4.
        /// </summary>
        public TargetGroup? Group { get; init; }
    }

    public sealed class TargetGroup
    {
        public IReadOnlyList<string>? Groups { get; init; }
    }

    public sealed class TargetComponent
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public required string Editor { get; init; }
        public required string Description { get; init; }
        public string? DisplayName { get; init; }
        public IReadOnlyList<string>? Groups { get; init; }
        public IReadOnlyList<Connector>? Connectors { get; init; }
        /// <summary>
        /// A declaration builds a group from the listed components plus the members of the listed
        /// groups; in the tests, all_io with component task and group io yields task and di4.
        /// </summary>
        public IReadOnlyList<ComponentGroupDeclaration>? ComponentGroupDeclarations { get; init; }
        public ComponentFiles? Files { get; init; }
        public IReadOnlyList<Cio_configuration>? IOConfiguration { get; init; }
        public IReadOnlyList<InternalType>? InternalTypes { get; init; }
        public IReadOnlyDictionary<string, string>? Interfaces { get; init; }
        public IReadOnlyDictionary<string, string>? Sections { get; init; }
    }

    /// <summary>
    /// Type "var", "fix" or "slot"; Visible "none" hides the connection.
    /// </summary>
    public sealed class Connector
    {
        public string? Id { get; init; }
        public string? DisplayName { get; init; }
        /// <summary>
        /// For the example's plc-to-di4 link, TakeLink returns type var, group io, passive false
        /// and visible true.
        /// </summary>
        public string? Type { get; init; }
        public string? ConnectionsGroup { get; init; }
        public string? ConnectedByDefaultComponentID { get; init; }
        public bool? IsPassiveComponent { get; init; }
        public string? Visible { get; init; }
    }

    public sealed class ComponentGroupDeclaration
    {
        public string? Name { get; init; }
        public IReadOnlyList<string>? ContainIDofComponents { get; init; }
        public IReadOnlyList<string>? ContainIDofGroups { get; init; }
    }

    /// <summary>
    /// Each dictionary maps a file beside the description to its name for the instance.
    /// </summary>
    public sealed class ComponentFiles
    {
        /// <summary>
        /// In the example, content/di4.sth is written out as code/components/DI_1.sth, with
        /// %instance_name% expanded to DI_1.
        /// </summary>
        public IReadOnlyDictionary<string, string>? STHeader { get; init; }
        public IReadOnlyDictionary<string, string>? STCode { get; init; }
        public IReadOnlyDictionary<string, string>? Template { get; init; }
    }

    public sealed class Cio_configuration
    {
        public int Id { get; init; }
        public string? Type { get; init; }
        public string? Mode { get; init; }
        public IReadOnlyDictionary<string, string>? Sections { get; init; }
        public IReadOnlyDictionary<string, string>? Interfaces { get; init; }
        public IReadOnlyList<ChannelData>? ChannelData { get; init; }
        public IReadOnlyList<ChannelData>? HiddenChannelData { get; init; }
    }

    /// <summary>
    /// Every property but interfaces and sections becomes a "name(index)" template key, so the
    /// names stay as the templates spell them.
    /// </summary>
    public sealed class ChannelData
    {
        /// <summary>
        /// Matched by the Id of a ChannelProperty in the project, so Link(0, ...) attaches to the
        /// channel with Id 0 and fills %channel_id% with 0.
        /// </summary>
        public int Id { get; init; }
        public string? Name { get; init; }
        public string? DisplayName { get; init; }
        public string? Description { get; init; }
        public string? type { get; init; }
        public uint? type_size { get; init; }
        /// <summary>
        /// JsonElement keeps the value as written, number or string, until a type is known to read
        /// it.
        /// </summary>
        public JsonElement? min { get; init; }
        public JsonElement? max { get; init; }
        public JsonElement? defaultValue { get; init; }
        public string? default_mode { get; init; }
        public string? fix_var_name { get; init; }
        public string? def_var_name { get; init; }
        public uint? subindex { get; init; }
        /// <summary>
        /// In the tests, a channel with no mode goes to the input section only, Q to the output
        /// section only, and IQ to both.
        /// </summary>
        public string? mode { get; init; }
        public IReadOnlyDictionary<string, string>? interfaces { get; init; }
        /// <summary>
        /// Maps a section of the component to another template for this channel alone; for example
        /// sync_input mapped to sync_ch sends that channel through the sync_ch template.
        /// </summary>
        public IReadOnlyDictionary<string, string>? sections { get; init; }
        /// <summary>
        /// Nested channels have the same shape, so the structure can be any depth.
        /// </summary>
        public IReadOnlyList<ChannelData>? subchannels { get; init; }
    }

    public sealed class InternalType
    {
        public string? TypeName { get; init; }
        public JsonElement? Default { get; init; }
        public JsonElement? Min { get; init; }
        public JsonElement? Max { get; init; }
        public IReadOnlyList<InternalTypeValue>? ValuesSet { get; init; }
    }

    public sealed class InternalTypeValue
    {
        public JsonElement? Value { get; init; }
    }

    /// <summary>
    /// Regular expressions over the code/ entries: the ones to take and the ones to leave out.
    /// </summary>
    public sealed class PredefList
    {
        /// <summary>
        /// With only this pattern set, as ^code/ in the tests, every matching entry such as
        /// code/main.st is kept.
        /// </summary>
        public string? source_files { get; init; }
        public string? nosource_files { get; init; }
    }

    public sealed class MetadataInfo
    {
        public string? Id { get; init; }
        public string? DisplayName { get; init; }
        public string? Producer { get; init; }
        /// <summary>
        /// The example's metadata.json gives 1.0, and MakeSources refuses a target_version define
        /// of 2.0.
        /// </summary>
        public string? Version { get; init; }
    }

    public sealed class Files2PLCSet
    {
        public IReadOnlyList<string>? Download { get; init; }
        public IReadOnlyList<string>? Upload { get; init; }
    }

    public sealed class Modification
    {
    }

}
