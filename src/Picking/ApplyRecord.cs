/*
 * Records an applied group, its picked file paths, and each file move in order.
 */
using System.Collections.Generic;

namespace ImagePicker.Picking;

public sealed record ApplyRecord(
    ImageGroup Group,
    IReadOnlySet<string> PickedFilePaths,
    IReadOnlyList<FileMove> Moves);

public sealed record FileMove(string SourceFilePath, string DestinationFilePath);
