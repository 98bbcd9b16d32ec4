using System.Collections.Generic;

namespace ImagePicker.Picking;

/// <summary>
/// The groups kept within the limits, and how many files were left out of any group.
/// </summary>
public sealed record GroupingResult(
    IReadOnlyList<ImageGroup> Groups,
    int ExcludedFileCount);
