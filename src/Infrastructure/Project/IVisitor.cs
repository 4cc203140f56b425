using System.Collections.Generic;

namespace SourceGenerator.Infrastructure.Project
{
	/// <summary>
	/// ChannelsInSlave and Index are passed by ref, so a visit can advance counters that the caller
	/// keeps for the next node it visits.
	/// </summary>
	internal interface IVisitor
	{
		/// <summary>
		/// The method to get visit for ProjectNode.
		/// </summary>
		/// <param name="InputNode">hip instance information node and all variable representations</param>
		/// <param name="HasNoPassiveSubcomponents">if previous nodes were passive and</param>
		/// <param name="isPassive">true - if instance is passive in concern to root-getter</param>
		/// <param name="previousSectionsList">list of previously accepted and generated nodes</param>
		/// <returns>dictionary of Element-->oneOfGeneratedRepresentations</returns>
		Dictionary<string, string> Visit(ProjectNodeInternal InputNode, bool isPassive, bool HasNoPassiveSubcomponents, List<Dictionary<string, string>> previousSectionsList, ref int ChannelsInSlave, ref int Index);
	}
}
