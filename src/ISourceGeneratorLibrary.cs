using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using SourceGenerator.PublicComponents;

namespace SourceGenerator
{
    /// <summary>
    /// An interface providing mainly a visiting and transform 
    /// project nodes to source files 
    /// </summary>
    public interface ISourceGeneratorLibrary
    {
        /// <summary>
        /// Loads the target settings from json files
        /// </summary>
        /// <param name="fileName">path to the target file</param>

        public Task SetCurrentDeviceTarget(string fileName);


        /// <summary>
        /// Performs a generation of a source files. 
        /// </summary>
        /// <param name="projectNodes">project structure</param>
        /// <param name="environmentDefines">variables to define OS,Device,Version</param>
        /// <param name="token">cancellation token</param>
        /// <returns>collection of source files</returns>
        public IEnumerable<SourceFile> MakeSources(
                                    IEnumerable<ProjectNodeContainer> projectNodes,
                                    IEnumerable<Infrastructure.EnvironmentDefine> environmentDefines,
                                    CancellationToken token = new());

        /// <summary>
        /// Performs complete generation of source files including writing
        /// them on the storage.
        /// </summary>
        /// <param name="projectNodes">project structure</param>
        /// <param name="environmentDefines">variables to define OS,Device,Version</param>
        /// <param name="DestinationDirectory">where files to be written</param>
        /// <param name="OverwriteFiles">overwrite if file exists</param>
        /// <param name="token">cancellation token</param>
        public void MakeAndSaveSources(
                                    IEnumerable<ProjectNodeContainer> projectNodes,
                                    IEnumerable<Infrastructure.EnvironmentDefine> environmentDefines,
                                    string DestinationDirectory,
                                    bool OverwriteFiles,
                                    CancellationToken token = new());
    }
}
