using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BluetoothReaderManagementTool.Components
{
    /// <summary>
    /// Simple utility to locate and optionally launch an executable whose filename
    /// begins with a prefix, searching all Program Files directories for a vendor folder.
    /// </summary>
    public static class ProgramFilesLauncher
    {
        public class Options
        {
            public bool SearchProgramFiles64 = true;
            public bool SearchProgramFiles32 = true;
            public bool SearchCurrentProgramFiles = true;
            public bool SearchSubdirectories = true;
            public bool LaunchFirstMatch = true;
            public bool RequireVendorFolderMatch = true;
            public bool PreferExactVendorFolder = true;
            /// <summary>Additional root folders to search before Program Files* (optional)</summary>
            public string[] AdditionalRoots;

            /// <summary>Whether to attempt to run as admin</summary>
            public bool RunElevated;

            /// <summary>Max depth for directory recursion (0 = top folder only) guard against extremely deep trees.</summary>
            public int MaxSearchDepth = 6;
        }

        public class MatchInfo
        {
            public string ExecutablePath { get; set; }
            public string FolderPath { get; set; }
            public string FileName => Path.GetFileName(ExecutablePath);
        }

        /// <summary>
        /// Find executables with filename starting with <paramref name="exePrefix"/> that live under a vendor folder.
        /// </summary>
        public static List<MatchInfo> FindMatches(string vendorName, string exePrefix, Options options = null)
        {
            // Empty names are rejected because an empty vendor would match every folder and an
            // empty prefix every executable.
            if (string.IsNullOrWhiteSpace(vendorName)) throw new ArgumentException(nameof(vendorName));
            if (string.IsNullOrWhiteSpace(exePrefix)) throw new ArgumentException(nameof(exePrefix));
            options ??= new Options();

            var roots = new List<string>();

            if (options.SearchCurrentProgramFiles)
            {
                var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (!string.IsNullOrEmpty(pf)) roots.Add(pf);
            }
            if (options.SearchProgramFiles64)
            {
                // ProgramW6432 holds the 64-bit Program Files folder
                var pf64 = Environment.GetEnvironmentVariable("ProgramW6432");
                // On a 64-bit process ProgramW6432 and ProgramFiles are the same folder, so a
                // case-insensitive check keeps the root from being searched twice.
                if (!string.IsNullOrEmpty(pf64) && !roots.Contains(pf64, StringComparer.OrdinalIgnoreCase))
                    roots.Add(pf64);
            }
            if (options.SearchProgramFiles32)
            {
                var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                if (!string.IsNullOrEmpty(pf86) && !roots.Contains(pf86, StringComparer.OrdinalIgnoreCase))
                    roots.Add(pf86);
            }

            if (options.AdditionalRoots != null)
            {
                foreach (var extra in options.AdditionalRoots)
                {
                    // Additional roots are added after Program Files, so they are searched last
                    // despite their description.
                    if (!string.IsNullOrWhiteSpace(extra) && Directory.Exists(extra) && !roots.Contains(extra, StringComparer.OrdinalIgnoreCase))
                        roots.Add(extra);
                }
            }

            var matches = new List<MatchInfo>();
            var searched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var root in roots)
            {
                if (!Directory.Exists(root)) continue;

                // Collect candidate vendor folders (contain vendorName case-insensitive)
                IEnumerable<string> vendorFolders;
                try
                {
                    // Matching is by substring of the folder's own name, not of the root's path.
                    vendorFolders = Directory.EnumerateDirectories(root)
                                             .Where(d => Path.GetFileName(d).IndexOf(vendorName, StringComparison.OrdinalIgnoreCase) >= 0)
                                             .ToList();
                }
                catch { vendorFolders = Array.Empty<string>(); }

                // With vendor folders required, a root without any is skipped; otherwise the root
                // is searched as if it were the vendor folder.
                if (!vendorFolders.Any() && !options.RequireVendorFolderMatch)
                {
                    // If not requiring vendor folder, allow root itself as an implicit candidate
                    vendorFolders = new[] { root };
                }

                foreach (var folder in vendorFolders)
                {
                    // Build ordered search list: exact vendor folder first (if preferred)
                    var ordered = new List<string> { folder };
                    if (options.PreferExactVendorFolder)
                    {
                        // When the exact folder exists it is searched before the first candidate,
                        // and skipped below when its own turn comes.
                        var exact = Path.Combine(root, vendorName);
                        if (!string.Equals(exact, folder, StringComparison.OrdinalIgnoreCase) && Directory.Exists(exact))
                            ordered.Insert(0, exact);
                    }

                    foreach (var vf in ordered)
                    {
                        if (!searched.Add(vf)) continue;
                        try
                        {
                            var exes = EnumerateFilesWithDepthLimit(vf, exePrefix, options.MaxSearchDepth);
                            foreach (var exe in exes)
                            {
                                matches.Add(new MatchInfo { ExecutablePath = exe, FolderPath = Path.GetDirectoryName(exe) });
                            }
                        }
                        catch { /* ignore */ }

                        // Checked after each folder, so the returned list may hold several matches
                        // from that folder, and matches[0] is the first found.
                        if (options.LaunchFirstMatch && matches.Any()) return matches; // early exit
                    }
                }
            }

            // If nothing and vendor folder not required, do a fallback search at each root directly without vendor subfolder
            if (!matches.Any() && !options.RequireVendorFolderMatch)
            {
                foreach (var root in roots)
                {
                    // This fallback has no try block, so an exception from the depth-limited
                    // search is not caught here.
                    foreach (var exe in EnumerateFilesWithDepthLimit(root, exePrefix, options.MaxSearchDepth))
                    {
                        matches.Add(new MatchInfo { ExecutablePath = exe, FolderPath = Path.GetDirectoryName(exe) });
                        if (options.LaunchFirstMatch) return matches;
                    }
                }
            }

            return matches;
        }

        private static readonly string[] EmptyArr = Array.Empty<string>();

        /// <summary>
        /// Manual depth-limited recursive enumeration to avoid Enumerate* exceptions on protected folders
        /// and to provide depth control.
        /// </summary>
        private static IEnumerable<string> EnumerateFilesWithDepthLimit(string root, string exePrefix, int maxDepth)
        {
            // Depth-first stack
            var stack = new Stack<(string path, int depth)>();
            stack.Push((root, 0));
            while (stack.Count > 0)
            {
                var (path, depth) = stack.Pop();
                // Entries are never pushed past maxDepth, so this only skips the root when
                // maxDepth is negative.
                if (depth > maxDepth) continue; // safety guard
                // Files at this depth
                IEnumerable<string> files = EmptyArr;
                try
                {
                    // The prefix is used as a wildcard pattern, so any characters like '*' or '?'
                    // in it widen the match.
                    files = Directory.EnumerateFiles(path, exePrefix + "*.exe");
                }
                catch { }
                // Files are yielded lazily, so a caller that stops at the first match never walks
                // the rest of the tree.
                foreach (var f in files) yield return f;

                if (depth == maxDepth) continue; // limit reached

                IEnumerable<string> subs = EmptyArr;
                try
                {
                    subs = Directory.EnumerateDirectories(path);
                }
                catch { }
                foreach (var sd in subs)
                {
                    // Popping from a stack visits the last listed subfolder first, so the search
                    // order is not alphabetical.
                    stack.Push((sd, depth + 1));
                }
            }
        }

        /// <summary>Finds a match and launches the first one. Returns launched Process or null.</summary>
        public static Process LaunchFirstMatch(string vendorName, string exePrefix, Options options = null)
        {
            options ??= new Options();
            // The caller's option object gets its own LaunchFirstMatch back after the search.
            bool launchFirstMatch = options.LaunchFirstMatch;
            options.LaunchFirstMatch = true;
            var matches = FindMatches(vendorName, exePrefix, options);
            options.LaunchFirstMatch = launchFirstMatch;
            if (matches == null || matches.Count == 0) return null;
            var target = matches[0];
            var psi = new ProcessStartInfo(target.ExecutablePath)
            {
                UseShellExecute = true,
                WorkingDirectory = target.FolderPath
            };
            if (options.RunElevated)
            {
                psi.Verb = "runas"; // elevation prompt
            }
            // Returns null if the launch reuses an existing process; if the user cancels the
            // elevation prompt, Process.Start throws.
            return Process.Start(psi);
        }
    }
}
