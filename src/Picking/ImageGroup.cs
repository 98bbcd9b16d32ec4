using System.Collections.Generic;

namespace ImagePicker.Picking;

/// <summary>
/// The files that share one group key, in natural order of their relative paths.
/// </summary>
public sealed record ImageGroup(
    string Key,
    IReadOnlyList<GroupMember> Members);

/// <summary>
/// RelativePath is relative to the source folder and uses '/' on every OS.
/// </summary>
public sealed record GroupMember(string FilePath, string RelativePath);
