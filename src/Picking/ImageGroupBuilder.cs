/*
 * Scans a source directory tree for image files and groups them by the text a regular expression
 * matches in each file's relative path. Build validates the options first. EnumerateMembers then
 * collects and sorts the files, and GroupByKey buckets them by match, keeping the order in which
 * keys are first seen. ApplyLimits drops oversized groups and stops accepting groups once the file
 * budget would be exceeded. Files excluded at any stage are counted in the result rather than
 * listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ImagePicker.Internal;

namespace ImagePicker.Picking;

public static class ImageGroupBuilder
{
    /// <summary>
    /// Extensions are matched case-insensitively, so ".PNG" and ".Jpg" are included.
    /// </summary>
    private static readonly HashSet<string> _extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp",
    };

    public static GroupingResult Build(GroupingOptions options)
    {
        if (!Directory.Exists(options.SourcePath))
            throw new DirectoryNotFoundException($"Source path not found: {options.SourcePath}");
        if (options.MaxFileCount < 1)
            throw new ArgumentOutOfRangeException(nameof(options), options.MaxFileCount,
                $"MaxFileCount must be 1 or greater.");
        if (options.MaxGroupSize < 1)
            throw new ArgumentOutOfRangeException(nameof(options), options.MaxGroupSize,
                $"MaxGroupSize must be 1 or greater.");

        // The pattern is used as given; an invalid pattern throws here, before any files are read.
        var regex = new Regex(options.GroupPattern);
        
        var (orderedKeys, membersByKey, excludedByPattern) = GroupByKey(EnumerateMembers(options.SourcePath, options.ExcludedDirectoryPaths), regex);
        
        return ApplyLimits(orderedKeys, membersByKey, options.MaxFileCount, options.MaxGroupSize, excludedByPattern);
    }

    private static List<GroupMember> EnumerateMembers(string sourcePath, IReadOnlyList<string> excludedDirectoryPaths)
    {
        var rootPath = Path.GetFullPath(sourcePath);
        // Trailing separators prevent prefix false positives: excluding "/x/foo" must not exclude
        // "/x/foobar/a.png".
        var excludedFullPathsWithSeparator = excludedDirectoryPaths.Select(Path.GetFullPath).Select(EnsureTrailingSeparator).ToList();

        var members = new List<GroupMember>();
        foreach (var file in Directory.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories))
        {
            if (!_extensions.Contains(Path.GetExtension(file)))
                continue;
            if (IsUnderAny(file, excludedFullPathsWithSeparator))
                continue;

            // Relative paths always use '/', so the group pattern behaves the same on every
            // platform.
            var relativePath = Path.GetRelativePath(rootPath, file).Replace(Path.DirectorySeparatorChar, '/');
            members.Add(new GroupMember(file, relativePath));
        }

        // This sort fixes the order that GroupByKey turns into group order.
        members.Sort((x, y) => LogicalStringComparer.Instance.Compare(x.RelativePath, y.RelativePath));
        return members;
    }

    private static string EnsureTrailingSeparator(string path)
        => path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
    
    private static bool IsUnderAny(string filePath, List<string> excludedFullPathsWithSeparator)
    {
        foreach (var excluded in excludedFullPathsWithSeparator)
        {
            // The comparison ignores case, so an exclusion written with different casing still
            // matches.
            if (filePath.StartsWith(excluded, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static (List<string> OrderedKeys, Dictionary<string, List<GroupMember>> MembersByKey, int ExcludedByPattern) GroupByKey(List<GroupMember> sortedMembers, Regex regex)
    {
        var orderedKeys = new List<string>();
        var membersByKey = new Dictionary<string, List<GroupMember>>(StringComparer.Ordinal);
        int excludedByPattern = 0;

        foreach (var member in sortedMembers)
        {
            var match = regex.Match(member.RelativePath);
            // Files with no match, or only a zero-length match, are counted as excluded rather
            // than forming an empty-key group.
            if (!match.Success || match.Length == 0)
            {
                excludedByPattern++;
                continue;
            }

            // The key is the whole matched text, not a capture group; for example, pattern
            // "^[^/]+" on "set1/01.png" yields "set1".
            var key = match.Value;
            if (!membersByKey.TryGetValue(key, out var list))
            {
                list = new List<GroupMember>();
                membersByKey[key] = list;
                orderedKeys.Add(key);
            }
            list.Add(member);
        }
        return (orderedKeys, membersByKey, excludedByPattern);
    }

    private static GroupingResult ApplyLimits(
        List<string> orderedKeys,
        Dictionary<string, List<GroupMember>> membersByKey,
        int maxFileCount,
        int maxGroupSize,
        int excludedByPattern)
    {
        var groups = new List<ImageGroup>();
        var excluded = excludedByPattern;
        var accepted = 0;
        var isExceeded = false;

        foreach (var key in orderedKeys)
        {
            var members = membersByKey[key];

            // Oversized groups are skipped without stopping later ones.
            if (members.Count > maxGroupSize)
            {
                excluded += members.Count;
                continue;
            }

            // Once one group overflows the budget, every later group is excluded too, even small
            // ones. With a limit of 10 and groups of 6, 5 and 3, only the 6 is accepted.
            if (isExceeded || accepted + members.Count > maxFileCount)
            {
                isExceeded = true;
                excluded += members.Count;
                continue;
            }

            accepted += members.Count;
            groups.Add(new ImageGroup(key, members));
        }
        return new GroupingResult(groups, excluded);
    }
}
