using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SourceGenerator.PublicComponents;


/// <summary>
/// Each derived type must be listed for polymorphic JSON to serialize it by its runtime type. No
/// type discriminator is given, so the attributes only allow serializing the derived properties and
/// are not enough to deserialize back into a subtype.
/// </summary>
[JsonDerivedType(typeof(ProjectNodeFunction))]
[JsonDerivedType(typeof(ProjectNodePOU))]
[JsonDerivedType(typeof(ProjectNodeStandart))]
[JsonDerivedType(typeof(ProjectNodeFunctionBlock))] 
[JsonDerivedType(typeof(ProjectNodeNamedGVL))]
[JsonDerivedType(typeof(ProjectNodeProgram))]
[JsonDerivedType(typeof(ProjectNodeTask))]
[JsonDerivedType(typeof(ProjectNodeContainerInstanced))]
[JsonDerivedType(typeof(ProjectNodePassiveComponent))]
[JsonDerivedType(typeof(ProjectNodeGVL))]
[JsonDerivedType(typeof(ProjectNodeDUT))]
public abstract class ProjectNodeContainer
{
    /// <summary>
    /// Target item ID
    /// </summary>
    /// <remarks>
    /// All supported ID at the current target may get 
    /// <see cref="TargetTemplate.Metadata.SupportedComponents"/> property
    /// to determine which targets are defined by node in project.
    /// </remarks>
    public required string Id { get; init; }
    /// <summary>
    /// Target item ID used to build .cmp file for visualization
    /// </summary>
    /// <remarks>
    /// Property visible only at target visualization.
    /// </remarks>
    public string? VisuId { get; init; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectNodeContainer"/> class.
    /// </summary>
    protected ProjectNodeContainer()
    {
    }
}
/// <summary>
/// Represents a container that can hold a collection of nodes and has an instance name.
/// </summary>
public class ProjectNodeContainerInstanced : ProjectNodeContainer
{
    /// <summary>
    /// Instance name of project node
    /// </summary>
    public required string InstanceName { get; init; }
    /// <summary>
    /// List of subnodes for the source node
    /// </summary>
    public IReadOnlyCollection<ProjectNodeContainer>? Nodes { get; init; }

    /// <summary>
    /// Nodes may be null; the debug tree dump treats null as no children.
    /// </summary>
    public ProjectNodeContainerInstanced()
    {
    }
}

/// <summary>
/// Represents a container that can hold program organization  units.<br />
/// Also used to handle std function blocks
/// </summary>
public class ProjectNodePOU : ProjectNodeContainerInstanced
{
    /// <summary>
    /// Relative path to the IEC++ source file.<br />
    /// Use '/' character to split folder names
    /// </summary>
    public required string FileName { get; init; }

    /// <summary>
    /// FileName is required, so every POU-derived node, including Task-free subtypes like Program,
    /// must provide one when created.
    /// </summary>
    public ProjectNodePOU()
    {
    }
}

/// <summary>
/// project node leaf program, which may be instanced anywhere in the application.
/// </summary>
/// <remarks>
/// Not been supported for now.
/// </remarks>
public sealed class ProjectNodeProgram : ProjectNodePOU
{
    /// <see cref="ProjectNodeProgram"/>
    /// <summary>
    /// Field did not used at the source generation at all.<br />
    /// May be used only as just state varable for program.<br />
    /// </summary>
    public bool? IsLink;
}

/// <summary>
/// Represents a Task leaf node in the project.
/// </summary>
public sealed class ProjectNodeTask : ProjectNodeStandart
{
}

/// <summary>
/// Kept for existing projects and still listed for JSON; new code should use ProjectNodePOU with
/// the matching Id.
/// </summary>
[Obsolete("Should use ProjectNodePOU with id of FB")]
public sealed class ProjectNodeFunctionBlock : ProjectNodePOU
{
}
[Obsolete("Should use ProjectNodePOU with id of FC")]
public sealed class ProjectNodeFunction : ProjectNodePOU
{
}

/// <summary>
/// Represents a named Global Variable List (GVL) node in the project.
/// </summary>
[Obsolete("Should use ProjectNodePOU with id of NamedGVL")]
public sealed class ProjectNodeNamedGVL : ProjectNodePOU
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectNodeNamedGVL"/> class.
    /// </summary>
    public ProjectNodeNamedGVL()
    {
    }
}
/// <summary>
/// Represents a DUT node in the project.
/// </summary>
[Obsolete("Should use ProjectNodePOU with id of FB")]
public class ProjectNodeDUT : ProjectNodePOU
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectNodeDUT"/> class.
    /// </summary>
    public ProjectNodeDUT()
    {
    }
}
/// <summary>
/// describes a standalone vars list
/// </summary>
/// <remarks>
/// Used naturally to define variables which belong to project, but don't logically connected with any
/// formal module, task program e.t.c. in project.<br/>
/// May also be used for so-called "projects as modules" or so to do own sans modules.<br/>
/// <br/>
/// Vars may be public or private by scope constants or allocate at permanent memory or retained at reset to initial values.<br/>
/// Note that retained variables may stride between project states.<br/>
/// Any modyfied private variables allocates for particular version of project.<br/>
/// Changing Name or value must be validated in targeted release.<br/>
/// It is not recommended change name of these variables at all.
/// <br />
/// Each variable has read-only state and belongs to an intermodular communication.<br />
/// If you have a variable that is the same in all tasks unsynchonized - declare it in one instance of this type then link with
/// other external vars(from the other instance of this type) for use it in pour own sync context modes of the target.
/// </remarks>
public class ProjectNodeGVL : ProjectNodeContainer
{
    /// <summary>
    /// Relative path to the IEC++ source file.<br />
    /// Use '/' character to split folder names
    /// </summary>
    public required string FileName { get; init; }
    /// <summary>
    /// GVLs hold no sub-nodes and have no instance name, so the debug tree dump shows them with an
    /// empty name.
    /// </summary>
    public ProjectNodeGVL()
    {
    }
}
/// <summary>
/// Represents a leaf element without native code defined in the target file for it, possibly with there own properties.
/// </summary>
public sealed class ProjectNodePassiveComponent : ProjectNodeContainer
{
    /// <summary>
    /// List of properties of the component which used on target source code generation
    /// </summary>
    public IReadOnlyCollection<ChannelProperty>? Properties { get; init; }
    /// <summary>
    /// Passive components are leaves and carry only properties, with no child nodes.
    /// </summary>
    public ProjectNodePassiveComponent() 
    {
    }
}

/// <summary>
/// Represents a module leaf node in the project.
/// </summary>
public class ProjectNodeStandart : ProjectNodeContainerInstanced
{
    /// <summary>
    /// List of node properties
    /// </summary>
    public IReadOnlyCollection<ChannelProperty>? Properties { get; init; }
    /// <summary>
    /// ProjectNodeTask derives from this type, so tasks also carry Properties and Nodes.
    /// </summary>
    public ProjectNodeStandart()
    {
    }
}
