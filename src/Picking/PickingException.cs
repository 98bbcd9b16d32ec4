using System;
using System.Collections.Generic;

namespace ImagePicker.Picking;

/// <summary>
/// An apply or undo that failed; UnrestoredFilePaths lists the files that could not be put back.
/// </summary>
public sealed class PickingException : Exception
{
    public IReadOnlyList<string> UnrestoredFilePaths { get; }

    public PickingException(string message, IReadOnlyList<string> unrestoredFilePaths, Exception? inner)
        : base(message, inner)
    {
        UnrestoredFilePaths = unrestoredFilePaths;
    }
}
