/*
 * Inputs for grouping: source root, key pattern, size limits, excluded directories.
 */
using System.Collections.Generic;

namespace ImagePicker.Picking;

public sealed record GroupingOptions(
    string SourcePath,
    string GroupPattern,
    int MaxFileCount,
    int MaxGroupSize,
    IReadOnlyList<string> ExcludedDirectoryPaths);
