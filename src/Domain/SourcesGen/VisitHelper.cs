/*
 * Walks a project node tree depth-first and collects the section dictionaries the visitor produces
 * for each node. Child nodes are visited before their parent, and the parent's section is appended
 * last. The channel counter and index are passed by reference through the whole recursion. They
 * are reset whenever a node is reached over a non-passive link, and re-seeded at the first passive
 * child link. The stored cancellation token is checked before each child is visited.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SourceGenerator.Infrastructure.Project;
using SourceGenerator.Infrastructure.Target;

namespace SourceGenerator.Domain.SourcesGen
{
	/// <summary> dedicated class making visit process</summary>
	internal class VisitHelper
	{
		/// <summary>
		/// Gathers every child's returned list at every level of every VisitAll call on this
		/// instance. A grandchild's section is added in its parent's call and again, inside the
		/// child's list, in the grandparent's call.
		/// </summary>
		internal List<Dictionary<string, string>> totalSectionsList = new();
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="_token">cancellation Token</param>
		public VisitHelper(CancellationToken _token)
		{
			token = _token;
		}
		/// <summary>
		/// Lists instance names in pre-order. A node that is not instanced is skipped together with
		/// everything below it. A null tree gives an empty sequence. For example, instanced A with
		/// children instanced B and plain C (holding D) gives [A, B].
		/// </summary>
		internal static IEnumerable<string> ProjectTreeToListOnInstances(IEnumerable<ProjectNodeInternal> TreesOfProject)
		{
			return TreesOfProject?.SelectMany(OneNode =>
					((OneNode as ProjectNodeInternalInstanced) is { } instanced ?
						(new System.Collections.Generic.List<string> { instanced.InstanceName }).AsEnumerable()
						: null)
					  ?.Concat(ProjectTreeToListOnInstances((OneNode as ProjectNodeInternalInstanced)?.Nodes) ?? [])
					  ?? [])
				?? [];
		}
		internal CancellationToken token;
		public List<Dictionary<string, string>> VisitAll(TargetTemplate target,
														ProjectNodeInternal currentProjectNode,
														IVisitor visitor,
														List<Dictionary<string, string>> previousSectionsList,
														bool isPassive,
														ref int ChannelsInSlave, ref int Index)
		{
			_ = target ?? throw new System.ArgumentNullException(nameof(target));
			_ = currentProjectNode ?? throw new System.ArgumentNullException(nameof(currentProjectNode));
			_ = visitor ?? throw new System.ArgumentNullException(nameof(visitor));
			_ = previousSectionsList ?? throw new System.ArgumentNullException(nameof(previousSectionsList));
			List<Dictionary<string, string>> sectionsList = new();
			bool FlagFirstPassive = false;

			if (currentProjectNode is ProjectNodeInternalInstanced && (currentProjectNode as ProjectNodeInternalInstanced)!.Nodes?.Any() == true)
			{
				foreach (var subNode in (currentProjectNode as ProjectNodeInternalInstanced)?.Nodes ?? [])
				{
					token.ThrowIfCancellationRequested();
					// The passive flag comes from the target tree's link between this node and the
					// child, and it decides how the child's subtree is visited.
					SourceGenerator.Infrastructure.Target.TargetServices.TakeLink(currentProjectNode.Id, subNode.Id, target.TargetTree, out bool IsPassive, out _, out _);

					// At the first passive child link only, the counter restarts at zero and the
					// index continues just past this node's highest channel. This cast requires
					// the visitor to be a SourceGeneratorLeafVisitor, or it throws.
					if (IsPassive && !FlagFirstPassive)
					{
						ChannelsInSlave = 0;
						Index = ((SourceGeneratorLeafVisitor)visitor).GetUpperChannelIndex(currentProjectNode.Id) + 1;
						FlagFirstPassive = true;
					}
					var subSections = VisitAll(target, subNode, visitor, sectionsList, IsPassive, ref ChannelsInSlave, ref Index);
					sectionsList.AddRange(subSections);

					totalSectionsList.AddRange(subSections);
				}
			}
			// A node reached over a non-passive link restarts numbering after its children are
			// visited, so their counts do not carry into its own section.
			if (!isPassive)
			{
				Index = 0; ChannelsInSlave = 0;
			}
			// FlagFirstPassive tells the visitor whether any child link was passive. The visitor
			// also sees all sections already collected for the subtree.
			sectionsList.Add(currentProjectNode.Accept(visitor, isPassive, FlagFirstPassive, sectionsList, ref ChannelsInSlave, ref Index));
			return sectionsList;
		}
	}
}
