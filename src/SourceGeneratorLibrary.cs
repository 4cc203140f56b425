/*
 * Turns a tree of project nodes plus key/value environment defines into generated source files for
 * a device target. A target must be loaded first through SetCurrentDeviceTarget or
 * SetCurrentDeviceTargetInternal, which store and validate it on one shared SourcesGenInternal
 * instance that MakeSources later reads. MakeSources checks the defines against that target, trims
 * them by length rules and passes the full tree on, and MakeAndSaveSources writes the resulting
 * files to disk.
 */
using SourceGenerator.Domain.SourcesGen;
using SourceGenerator.Infrastructure.Target;
using SourceGenerator.PublicComponents;
using SourceGenerator.Infrastructure;
using SourceGenerator.PublicComponents.Exceptions;
using System.Threading;
using SourceGenerator.Domain.Logger;
using SourceGenerator.Infrastructure.Project;
using System.Globalization;
using System.Text;
using SourceGenerator.Properties;

namespace SourceGenerator
{
    public sealed class SourceGeneratorLibrary(ISourceGenLogger logger) : ISourceGeneratorLibrary
    {
        /// <summary>
        /// Single generator shared by every method; it holds the logger and the currently loaded
        /// target.
        /// </summary>
        readonly SourcesGenInternal _internalCodeGen = new() { Logger = logger };

        public async Task SetCurrentDeviceTarget(string fileName)
        {
            // Validates the newly loaded target before any later MakeSources call reads its
            // metadata.
            _internalCodeGen.Target = await TargetServices.LoadTargetFromZip(fileName, _internalCodeGen.Logger).ConfigureAwait(true);
            _internalCodeGen.CheckCorrectTarget();
        }

        /// <summary>
        /// Logs each instanced node's name indented one space per level, then recurses; a node at
        /// level 2 gets two leading spaces, and non-instanced nodes log only the indent.
        /// </summary>
        void ShowNodeWithSubNodes(int currentLevel, ProjectNodeInternal node)
        {
            string shift = "";
            for (int OneShift = 0; OneShift < currentLevel; OneShift++)
                shift += " ";
            _internalCodeGen?.Logger?.Log(shift + (node as ProjectNodeInternalInstanced)?.InstanceName);
            foreach (ProjectNodeInternal OneSubNode in (node as ProjectNodeInternalInstanced)?.Nodes ?? [])
                ShowNodeWithSubNodes(currentLevel + 1, OneSubNode);
        }

        public IEnumerable<SourceFile> MakeSources(IEnumerable<ProjectNodeContainer> projectLeafs, IEnumerable<EnvironmentDefine> environmentDefines, CancellationToken token = default)
        {
            // Uses the process default cultures, or en-US when none is set, so formatting and
            // resource strings follow that culture.
            Thread.CurrentThread.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture ?? new CultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture ?? new CultureInfo("en-US");

            // A null tree from PrepareFullTreeBasedOnTarget ends the call with a plain Exception.
            var projectRoot = _internalCodeGen?.PrepareFullTreeBasedOnTarget(projectLeafs) ?? throw new Exception("Got empty project");
            // The tree is logged only when some define has key "debug" and exactly value "1".
            if (environmentDefines.Any(x => x.Key == "debug" && x.Value == "1"))
                ShowNodeWithSubNodes(0, projectRoot);

            string[] requiredDefines = ["target_version", "target_ID", "project_ID", "project_rev"];
            foreach (string OneKey in requiredDefines)
            {
                // The first define with the key is used, and a missing key or null value throws.
                // Only target_version and target_ID are compared with the target metadata; with no
                // target loaded, those comparisons see null and throw.
                string? NameValue = environmentDefines.Where(x => x.Key == OneKey)?.FirstOrDefault()?.Value ?? throw new SourceGeneratorException(string.Format(Strings.MustDefineEnviromentVariable, OneKey));
                if (OneKey switch
                {
                    "target_version" => _internalCodeGen?.Target?.Metadata.Version != NameValue,
                    "target_ID" => _internalCodeGen?.Target?.Metadata.Id != NameValue,
                    _ => false
                })
                    throw new SourceGeneratorException(string.Format(Strings.NotEqToTarget, OneKey, NameValue));
            }

            // The length rules are applied only here, after the presence and target checks above.
            var singleFiles = _internalCodeGen?.MakeSources([projectRoot], CheckEnvironmentDefinesByRules(environmentDefines), token);
            return singleFiles ?? [];
        }

        static IReadOnlyDictionary<string, string> CheckEnvironmentDefinesByRules(IEnumerable<EnvironmentDefine> environmentDefines)
        {
            // ToDictionary throws ArgumentException if two defines share a key.
            var TestedDefines = environmentDefines.ToDictionary(x => x.Key, x => x.Value);
            //Cut off the necessary fields and check for their presence.
            Dictionary<string, KeyValuePair<int, char>> rules = new()
            {
                /*
                 R - обрезать
                 H - обязательный к наличию
                 U - обрезать если есть
                 */
                { "target_name", new(32,'R') },
                { "target_version", new(32,'H') },
                { "target_ID", new(36,'H') },

                { "project_name", new(32,'R') },
                { "project_ID", new(36,'H') },
                { "project_ext", new(128,'U') },
                { "project_rev", new(64,'H') },
            };
            Encoding enc = Encoding.ASCII;

            // Rules R and U both cut a present value to its limit, e.g. a 40-character
            // project_name keeps its first 32 characters; H requires the key and throws when the
            // value's ASCII byte count exceeds the limit.
            foreach (string OneKeyName in rules.Keys)
                if (rules[OneKeyName].Value == 'R')
                {
                    if (TestedDefines.TryGetValue(OneKeyName, out string? OneValue))
                        TestedDefines[OneKeyName] = (OneValue ?? "")[..int.Min(rules[OneKeyName].Key, (OneValue ?? "").Length)];
                }
                else if (rules[OneKeyName].Value == 'H')
                {
                    if (!TestedDefines.TryGetValue(OneKeyName, out string? OneValue))
                        throw new SourceGeneratorException(string.Format(Strings.NotFoundRequredEnvKey, OneKeyName));
                    if (enc.GetBytes(OneValue ?? "").Length > rules[OneKeyName].Key)
                        throw new SourceGeneratorException(string.Format(Strings.WrongEnvKeyLength, OneKeyName, "<=" + rules[OneKeyName].Key.ToString()));
                }
                else if (rules[OneKeyName].Value == 'U')
                {
                    if (TestedDefines.TryGetValue(OneKeyName, out string? OneValue))
                        TestedDefines[OneKeyName] = (OneValue ?? "")[..int.Min(rules[OneKeyName].Key, (OneValue ?? "").Length)];
                }

            // Keys without a rule, such as debug, pass through unchanged.
            return TestedDefines.AsReadOnly();
        }

        internal void SetCurrentDeviceTargetInternal(TargetTemplate new_target)
        {
            // A null target is rejected before it reaches the shared generator.
            _internalCodeGen.Target = new_target ?? throw new WrongTargetException(Strings.GotTheNullTarget);
            _internalCodeGen.CheckCorrectTarget();
        }

        public void MakeAndSaveSources(IEnumerable<ProjectNodeContainer> projectNodes, IEnumerable<EnvironmentDefine> environmentDefines, string DestinationDirectory, bool OverwriteFiles, CancellationToken token = default)
        {
            // All define and target checks in MakeSources run before any directory is created.
            var singleFiles = MakeSources(projectNodes, environmentDefines, token);
            if (!Directory.Exists(DestinationDirectory))
                Directory.CreateDirectory(DestinationDirectory);
            // Files are written in parallel and the call blocks until all finish; cancelling the
            // token stops the writes and the wait with an OperationCanceledException.
            Parallel.ForEachAsync(singleFiles, token, async (SourceFile OneSourceFile, CancellationToken t) =>
            {
                // Names use '/' as separator and are mapped to the platform separator, so
                // "lib/a.st" lands in a lib subfolder of the destination.
                string PathAtFS = Path.Combine(DestinationDirectory, OneSourceFile.Name.Replace('/', Path.DirectorySeparatorChar));
                string PathAtFSdir = Path.GetDirectoryName(PathAtFS) ?? throw new SourceGeneratorException(string.Format(Strings.WrongFilePath, PathAtFS));
                if (!Directory.Exists(PathAtFSdir))
                    Directory.CreateDirectory(PathAtFSdir);
                // An existing file is rewritten only when OverwriteFiles is true; otherwise it is
                // left as is without error.
                if ((File.Exists(PathAtFS) & OverwriteFiles) || (!File.Exists(PathAtFS)))
                    await File.WriteAllBytesAsync(PathAtFS, OneSourceFile.Source, t);
            }).Wait(token);
        }
    }
}
