/*
 * Moves every member of an image group into a picked or unpicked directory tree, and can reverse
 * that. Apply moves files one by one and records each completed move. If any step throws, RollBack
 * moves the recorded files back in reverse order before a PickingException is thrown. The
 * ApplyRecord that Apply returns is what Undo consumes, walking its Moves backwards. Destination
 * names come from GenerateUniqueDestinationFilePath, which keeps the member's relative subfolders
 * and adds a numeric suffix on collision.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ImagePicker.Picking;

public static class GroupMover
{
    public static ApplyRecord Apply(
        ImageGroup group,
        IReadOnlySet<string> pickedFilePaths,
        string pickedPath,
        string unpickedPath)
    {
        if (!Directory.Exists(pickedPath) || !Directory.Exists(unpickedPath))
            throw new PickingException(
                $"Destination directory not found: '{pickedPath}' or '{unpickedPath}'.",
                Array.Empty<string>(), inner: null);

        List<FileMove> completedMoves = new();
        try
        {
            foreach (var member in group.Members)
            {
                // Membership is tested on the full FilePath, so the set must hold the same path
                // strings as the group members.
                var baseDestination = pickedFilePaths.Contains(member.FilePath) 
                    ? pickedPath
                    : unpickedPath;
                var destinationFilePath = GenerateUniqueDestinationFilePath(destinationBasePath: baseDestination, relativePath: member.RelativePath);
                // Recreates the member's subfolders under the chosen root; for example, relative
                // "a/b.png" needs base/a to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath)!);
                File.Move(member.FilePath, destinationFilePath);
                // A move is recorded only after it succeeds, so RollBack never tries to reverse a
                // move that did not happen.
                completedMoves.Add(new FileMove(member.FilePath, destinationFilePath));
            }
        }
        catch (Exception ex)
        {
            var unrestoredFilePaths = RollBack(completedMoves);
            throw new PickingException("Failed to apply the group.", unrestoredFilePaths, ex);
        }

        return new ApplyRecord(group, pickedFilePaths, completedMoves);
    }

    public static void Undo(ApplyRecord record)
    {
        List<FileMove> undoneMoves = new();
        try
        {
            for (int i = record.Moves.Count - 1; i >= 0; i--)
            {
                var move = record.Moves[i];
                // These checks run before moving, so a file already at the original location is
                // never replaced, and a missing destination fails with a specific message; either
                // one aborts the whole undo.
                if (File.Exists(move.SourceFilePath))
                    throw new IOException("Source path already exists: " + move.SourceFilePath);
                if (!File.Exists(move.DestinationFilePath))
                    throw new FileNotFoundException("Destination file not found: " + move.DestinationFilePath, move.DestinationFilePath);

                File.Move(move.DestinationFilePath, move.SourceFilePath);
                undoneMoves.Add(move);
            }
        }
        catch (Exception ex)
        {
            // Moves already undone are pushed back to their destinations so the files again match
            // the record. Any that cannot be moved are reported by their source path, where they
            // now remain.
            var unrestoredFilePaths = new List<string>();
            foreach (var move in undoneMoves)
            {
                try
                {
                    File.Move(move.SourceFilePath, move.DestinationFilePath);
                }
                catch (Exception)
                {
                    unrestoredFilePaths.Add(move.SourceFilePath);
                }
            }

            throw new PickingException("Failed to undo the apply record.", unrestoredFilePaths, ex);
        }
    }

    /// <summary>
    /// Each move is reversed independently, so one failure does not stop the rest. The returned
    /// list holds destination paths, where the unrestored files still sit.
    /// </summary>
    private static List<string> RollBack(List<FileMove> moves)
    {
        var unrestoredFilePaths = new List<string>();
        for (int i = moves.Count - 1; i >= 0; i--)
        {
            var move = moves[i];
            try
            {
                File.Move(move.DestinationFilePath, move.SourceFilePath);
            }
            catch (Exception)
            {
                unrestoredFilePaths.Add(move.DestinationFilePath);
            }
        }

        return unrestoredFilePaths;
    }

    private static string GenerateUniqueDestinationFilePath(string destinationBasePath, string relativePath)
    {
        var osRelative = relativePath.Replace('/', Path.DirectorySeparatorChar);
        var candidate = Path.Combine(destinationBasePath, osRelative);

        // Example: base "P" and relative "a/b.png" give P/a/b.png. If that is taken, it tries
        // P/a/b_0.png through P/a/b_1023.png and then throws.
        if (!File.Exists(candidate))
            return candidate;

        var directory = Path.GetDirectoryName(candidate)!;
        var fileName = Path.GetFileName(candidate);
        const int maxAttempts = 1024;
        for (int i = 0; i < maxAttempts; i++)
        {
            candidate = Path.Combine(directory, Path.GetFileNameWithoutExtension(fileName) + $"_{i}" + Path.GetExtension(fileName));
            if (!File.Exists(candidate))
                return candidate;
        }

        throw new IOException($"Could not generate a unique destination path for '{relativePath}'.");
    }
}
