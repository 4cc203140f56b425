/*
 * Builds an internal tree of project nodes from the public component nodes, copying ids, instance
 * names, file names and channel properties into new objects. Each node carries a number drawn from
 * one process-wide counter unless the caller passes one. Each node also carries a parent link,
 * which is set as its children are built. Standard and task nodes convert their sub-nodes
 * recursively through a type switch, passing themselves as parent, while file sources and programs
 * are leaves and throw if their source has sub-nodes. The finished tree is walked by handing each
 * node to a visitor through Accept.
 */
using System.Collections.ObjectModel;
using SourceGenerator.PublicComponents;
using SourceGenerator.PublicComponents.Exceptions;
using SourceGenerator.Properties;

namespace SourceGenerator.Infrastructure.Project
{
    internal class ProjectNodeInternal
    {
        /// <summary>
        /// Shared by every node type for the life of the process: each automatically numbered node
        /// takes its value and advances it, so numbers depend on construction order. An explicitly
        /// passed number does not advance the counter and may equal one already handed out.
        /// </summary>
        static int NewNumber = 0;
        public string Id { get; init; }

        public int InstanceNumber { get; set; }
        /// <summary>
        /// Same effect as the setter: it replaces whatever number was chosen at construction and
        /// leaves the shared counter untouched.
        /// </summary>
        public void SetInstanceNumber(int theInstanceNumber)
        {
            InstanceNumber = theInstanceNumber;
        }

        /// <summary>
        /// Null for a root. The conversion constructors fill it with the node whose constructor is
        /// building this one, so a child points to its parent before the parent's Nodes list is
        /// assigned.
        /// </summary>
        public ProjectNodeInternal? Parent { get; set; }

        public void SetParent(ProjectNodeInternal theParent)
        {
            Parent = theParent;
        }

        /// <summary>
        /// Double dispatch into the visitor. The flags and the list of earlier sections pass
        /// through unchanged, and the two counters go by reference, so any change Visit makes is
        /// seen by the caller when it moves to the next node. Returns whatever dictionary Visit
        /// produces for this node.
        /// </summary>
        internal virtual Dictionary<string, string> Accept(
            IVisitor vis, 
            bool isPassive,
            bool HasSubsPassive,
            List<Dictionary<string, string>> previousSectionsList,
            ref int ChannelsInSlave, 
            ref int Index)
        {
            return vis.Visit(this, isPassive, HasSubsPassive, previousSectionsList
                        ,ref ChannelsInSlave
                        ,ref Index);
        }


        /// <summary>
        /// Not reachable from outside the class, yet it still consumes a number from the shared
        /// counter.
        /// </summary>
        ProjectNodeInternal()
        {
            Id = "nonono";
            InstanceNumber = NewNumber++;
        }

        public ProjectNodeInternal(string _id, int _number = int.MaxValue)
        {
            Id = _id;
            // int.MaxValue means no number was given, so the counter is read and then incremented.
            // Example: with NewNumber at 3, two nodes made without a number get 3 and 4 and leave
            // the counter at 5, and a node made with 7 gets 7 while the counter stays at 5. As a
            // result int.MaxValue itself can never be stored through this constructor.
            InstanceNumber = _number == int.MaxValue ? NewNumber++ : _number;

        }
    }

    /// <summary>
    /// Leaf node for a source file: every constructor leaves Nodes null.
    /// </summary>
    internal class ProjectNodeInternalFileSource: ProjectNodeInternalPOU
    {
        public ProjectNodeInternalFileSource(): base("source", "source.st", "source0")
        {

        }
        public ProjectNodeInternalFileSource(
            string id,
            string _fileName,
            string _Instance,
            int number = int.MaxValue,
            ProjectNodeInternal? the_parent = null)
            :  base(id,
                   _fileName,
                    _Instance,
                   number,
                   the_parent)
        {
            Nodes = null;
        }

        public ProjectNodeInternalFileSource(
            ProjectNodePOU source,
            int number = int.MaxValue,
            ProjectNodeInternal? the_parent = null
            ) : base(source, number, the_parent)
        {
            // A null Nodes makes the comparison yield null, which counts as false, so only a
            // non-empty list throws and an empty list is accepted.
            if (source.Nodes?.Count > 0)
            {
                throw new SourceGeneratorException("Недопустимые подноды");
            }

            Nodes = null;

        }
    }


    /// <summary>
    /// Base for nodes that have an instance name and may hold child nodes. Nodes stays null for
    /// leaves and for sources that had no child list.
    /// </summary>
    internal class ProjectNodeInternalInstanced : ProjectNodeInternal
    {
        public IEnumerable<ProjectNodeInternal>? Nodes { get; set; }
        public ProjectNodeInternalInstanced() : base("nonono")
        {
            InstanceName = "nono";
        }

        /// <summary>
        /// The number is passed straight on, so int.MaxValue here still selects the shared counter.
        /// </summary>
        public ProjectNodeInternalInstanced(string _id, string _instance, int _number) : base(_id, _number)
        {
            InstanceName = _instance;
        }

        public string InstanceName { get; init; }

        /// <summary>
        /// Replaces the whole child sequence, and the Parent of the given nodes is left as it was.
        /// </summary>
        public void SetNodes(IEnumerable<ProjectNodeInternal> theNodes)
        {
            Nodes= theNodes;
        }
    }

    /// <summary>
    /// Node tied to one file. Both constructors set Parent in the body because the base
    /// constructors do not take it.
    /// </summary>
    internal class ProjectNodeInternalPOU : ProjectNodeInternalInstanced
    {
        public string FileName { get; init; } = string.Empty;

        public ProjectNodeInternalPOU(
            string id, 
            string _fileName, 
            string _Instance,
            int number = int.MaxValue, 
            ProjectNodeInternal? the_parent = null): base(id, _Instance, number)
        {
            FileName = _fileName;
            Parent = the_parent;
        }

        public ProjectNodeInternalPOU(
            ProjectNodePOU anyPou,
            int number = int.MaxValue,
            ProjectNodeInternal? the_parent = null
            ) : base(
                anyPou.Id, 
                anyPou.InstanceName, 
                number)
        {

            Parent = the_parent;
            FileName = anyPou.FileName;
            // Base constructors run first, so this check fires before the ones in
            // ProjectNodeInternalFileSource and ProjectNodeInternalProgramm.
            if (anyPou.Nodes?.Count > 0)
            {
                throw new SourceGeneratorException("Недопустимые подноды в POU");
            }

            Nodes = null;

        }
    }

    /// <summary>
    /// Program node built through the POU conversion, so it keeps the source's id, instance name
    /// and file name and has no children.
    /// </summary>
    internal class ProjectNodeInternalProgramm : ProjectNodeInternalPOU
    {
        public ProjectNodeInternalProgramm() : base("prg", "file.st", "prg0")
        {
        }

        public ProjectNodeInternalProgramm(
            ProjectNodeProgram programm, 
            int number = int.MaxValue,
            ProjectNodeInternal? the_parent = null): base(programm, number, the_parent)
        {
            if (programm.Nodes?.Count > 0)
            {
                throw new SourceGeneratorException("Недопустимые подноды в программе");
            }

            Nodes = null;
        }
    }

    /// <summary>
    /// Component node with an instance name, copied channel properties and child nodes converted
    /// from the source component.
    /// </summary>
    internal class ProjectNodeInternalStandart : ProjectNodeInternalInstanced
    {
        public IReadOnlyCollection<PropertyDataForOneChannel>? Properties { get; init; }

        public ProjectNodeInternalStandart() : base("Std", "Std0", int.MaxValue)
        {
        }

        public ProjectNodeInternalStandart(
            ProjectNodeStandart standard,
            int _number = int.MaxValue,
            ProjectNodeInternal? the_parent = null)
            : base(standard.Id, standard.InstanceName, _number)

        {
            Parent = the_parent;

            // Copies two levels only: nested sub-properties become null.
            Properties = standard.Properties?.Select(
                    static OneProperty => new PropertyDataForOneChannel
                    {
                        IdOfChannal = OneProperty.Id,
                        Value = OneProperty.Value,
                        DefaultValue = OneProperty.DefaultValue,
                        SyncTask = OneProperty.SyncTask,
                        ForcedAsInput = OneProperty.ForcedAsInput,
                        BitNumber = OneProperty.BitNumber,
                        SubProperties = OneProperty.SubProperties?.Select(
                            static OneSubChannelProperty => new PropertyDataForOneChannel
                            {
                                IdOfChannal = OneSubChannelProperty.Id,
                                DefaultValue = OneSubChannelProperty.DefaultValue,
                                Value = OneSubChannelProperty.Value,
                                SyncTask = OneSubChannelProperty.SyncTask,
                                ForcedAsInput = OneSubChannelProperty.ForcedAsInput,
                                BitNumber = OneSubChannelProperty.BitNumber,
                                SubProperties = null
                            }).ToList().AsReadOnly()
                        }).ToList().AsReadOnly();

            // ProjectNodeProgram converts to ProjectNodePOU, as the program constructor passes it
            // to the POU one. The program arm must therefore precede the POU arm for programs to
            // keep their own node type.
            var NewNodes = new List<ProjectNodeInternal>();
#pragma warning disable CA2000
            // A GVL is named after this instance and its place among the nodes, the same on every
            // run. Nodes of any other type throw.
            standard.Nodes?.ToList().ForEach(node => NewNodes.Add(node switch
            {
                ProjectNodeProgram prg => new ProjectNodeInternalProgramm(prg, int.MaxValue, this),
                ProjectNodePOU pou => new ProjectNodeInternalFileSource(pou, int.MaxValue, this),
                ProjectNodeGVL gvl => new ProjectNodeInternalFileSource(gvl.Id, gvl.FileName, "gvl" + InstanceName + "_" + NewNodes.Count, int.MaxValue, this),
                ProjectNodeTask tsk => new ProjectNodeInternalTask(tsk, int.MaxValue, this),
                ProjectNodeStandart std => new ProjectNodeInternalStandart(std, int.MaxValue, this),
                ProjectNodePassiveComponent pssv => new ProjectNodeInternalStandartInstanceless(pssv, int.MaxValue, this),
                _ => throw new SourceGeneratorException(Strings.UnknowTypeOfProjectNode)
            }));

            // Keeps a source with no node list (null) apart from one with an empty list (empty
            // list). The children have already been built with this node as parent by the time the
            // list is attached.
            Nodes = standard.Nodes != null ? NewNodes : null;
        }
    }

    /// <summary>
    /// Passive component: it has an id, a number and copied properties, but no instance name and no
    /// child nodes.
    /// </summary>
    internal class ProjectNodeInternalStandartInstanceless : ProjectNodeInternal
    {
        public IReadOnlyCollection<PropertyDataForOneChannel>? Properties { get; init; }

        public ProjectNodeInternalStandartInstanceless() : base("Std")
        {
        }

        public ProjectNodeInternalStandartInstanceless(
            ProjectNodePassiveComponent standard,
            int _number = int.MaxValue,
            ProjectNodeInternal? the_parent = null)
            : base(standard.Id, _number)
        {
            Parent = the_parent;

            // Same two-level copy as for standard components: each property and its direct
            // sub-properties become new objects, and deeper levels are dropped. A null source list
            // gives null Properties.
            Properties = standard.Properties?.Select(
                    static OneProperty => new PropertyDataForOneChannel
                    {
                        IdOfChannal = OneProperty.Id,
                        Value = OneProperty.Value,
                        DefaultValue = OneProperty.DefaultValue,
                        SyncTask = OneProperty.SyncTask,
                        ForcedAsInput = OneProperty.ForcedAsInput,
                        BitNumber = OneProperty.BitNumber,
                        SubProperties = OneProperty.SubProperties?.Select(
                            static OneSubChannelProperty => new PropertyDataForOneChannel
                            {
                                IdOfChannal = OneSubChannelProperty.Id,
                                DefaultValue = OneSubChannelProperty.DefaultValue,
                                Value = OneSubChannelProperty.Value,
                                SyncTask = OneSubChannelProperty.SyncTask,
                                ForcedAsInput = OneSubChannelProperty.ForcedAsInput,
                                BitNumber = OneSubChannelProperty.BitNumber,
                                SubProperties = null
                            }).ToList().AsReadOnly()
                    }).ToList().AsReadOnly();

        }
    }

    /// <summary>
    /// Task node: copies task properties without sync task, default value or bit number, and
    /// converts child nodes into file sources, programs, tasks or standard components.
    /// </summary>
    internal class ProjectNodeInternalTask : ProjectNodeInternalInstanced
    {

        public ReadOnlyCollection<PropertyDataForOneChannel>? Properties { get; init; }

        public ProjectNodeInternalTask() : base("Tsk", "Tsk0", int.MaxValue)
        {
        }

        public ProjectNodeInternalTask(ProjectNodeTask task,
            int number = int.MaxValue,
            ProjectNodeInternal? TheParent = null) : base(task.Id, task.InstanceName, number)
        {
            Parent = TheParent;

            // Only Value, the id and ForcedAsInput are copied at both levels. SyncTask is set to
            // null, and DefaultValue and BitNumber keep their defaults of null.
            Properties = task.Properties?.Select(
                static one_prop => new PropertyDataForOneChannel
                {
                    Value = one_prop.Value,
                    IdOfChannal = one_prop.Id,
                    ForcedAsInput = one_prop.ForcedAsInput,
                    SyncTask = null,
                    SubProperties = one_prop.SubProperties?.Select(
                     static x => new PropertyDataForOneChannel
                     {
                         IdOfChannal = x.Id,
                         Value = x.Value,
                         ForcedAsInput = x.ForcedAsInput,
                         SyncTask = null,
                         SubProperties = null
                     }).ToList().AsReadOnly()
                }).ToList().AsReadOnly();

            // Plain GVLs get a generated instance name from the task's name and the count of nodes
            // added so far. For a task named Tsk0, a GVL appearing as the third node becomes
            // gvlTsk0_2. Named GVLs keep their own instance name. Any other node type, passive
            // components included, throws.
            var NewNodes = new List<ProjectNodeInternal>();
#pragma warning disable CA2000
            task.Nodes?.ToList().ForEach(
                node => NewNodes.Add(node switch
                {
                    ProjectNodeFunctionBlock fb => new ProjectNodeInternalFileSource(fb, int.MaxValue, this),
                    ProjectNodeFunction fb => new ProjectNodeInternalFileSource(fb, int.MaxValue, this),
                    ProjectNodeDUT dut => new ProjectNodeInternalFileSource(dut, int.MaxValue, this),
                    ProjectNodeGVL gvl => new ProjectNodeInternalFileSource(gvl.Id, gvl.FileName, "gvl" + InstanceName + "_" + NewNodes.Count, int.MaxValue, this),
                    ProjectNodeNamedGVL gvl => new ProjectNodeInternalFileSource(gvl, int.MaxValue, this),
                    ProjectNodeProgram prg => new ProjectNodeInternalProgramm(prg, int.MaxValue, this),
                    ProjectNodeTask tsk => new ProjectNodeInternalTask(tsk, int.MaxValue, this),
                    ProjectNodeStandart std => new ProjectNodeInternalStandart(std, int.MaxValue, this),
                    _ => throw new SourceGeneratorException(Strings.UnknowTypeOfProjectNode)
                }));

            // As for standard components, a null list stays null and an empty list stays an empty
            // list.
            Nodes = task.Nodes != null ? NewNodes : null;
        }
    }

    /// <summary>
    /// One channel's settings as copied from a component or task. SubProperties holds the next
    /// level down and is null at the deepest copied level.
    /// </summary>
    internal class PropertyDataForOneChannel
    {
        /// <summary>
        /// A plain field, unlike the other members, so it can still be changed after the object is
        /// built.
        /// </summary>
        public int IdOfChannal;
        public string Value { get; init; }
        public string DefaultValue { get; init; }
        public bool? ForcedAsInput { get; init; }
        public IReadOnlyCollection<PropertyDataForOneChannel>? SubProperties { get; init; }
        public int? BitNumber { get; init; }

        public string? SyncTask {  get; init; }

    }

}
