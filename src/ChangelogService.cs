/*
 * Turns a changelog JSON payload into at most three cleaned entries, and tracks which entry ids
 * the user has read in a small JSON file under local application data. TryReadEntries builds
 * LauncherChangelogEntry objects from remote text. LoadReadIds and SaveReadIds round-trip the read
 * set, and HasUnread compares the two to decide whether any shown entry is new. Zero and negative
 * ids are dropped on both load and save.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalraTec
{
    public class LauncherChangelogEntry
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string Category { get; set; }
        public string CreatedAt { get; set; }
        public string DisplayDate { get; set; }
    }

    public static class ChangelogService
    {
        public static string GetReadStatePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "JalraTec", "changelog-read.json");
        }

        /// <summary>
        /// Returns false for blank or unparsable input, a missing entries array, or when any
        /// examined entry lacks a positive id, a title or a body. One bad entry fails the whole
        /// feed rather than being skipped.
        /// </summary>
        public static bool TryReadEntries(string json, out List<LauncherChangelogEntry> entries)
        {
            entries = new List<LauncherChangelogEntry>();
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                JObject root = JObject.Parse(json);
                JArray rawEntries = root["entries"] as JArray;
                if (rawEntries == null)
                {
                    return false;
                }

                // Only the first three array elements are examined, so later entries are never
                // validated or shown.
                foreach (JToken token in rawEntries.Take(3))
                {
                    int id = token.Value<int?>("id") ?? 0;
                    string title = CleanText(token.Value<string>("title"), 80);
                    string body = CleanText(token.Value<string>("body"), 280);
                    string category = CleanText(token.Value<string>("category"), 24);
                    // Both camelCase and snake_case keys are accepted. The camelCase key wins when
                    // both are present.
                    string createdAt = CleanText(token.Value<string>("createdAt") ?? token.Value<string>("created_at"), 40);
                    string displayDate = CleanText(token.Value<string>("displayDate") ?? token.Value<string>("display_date"), 24);

                    if (id <= 0 || string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(body))
                    {
                        return false;
                    }

                    entries.Add(new LauncherChangelogEntry
                    {
                        Id = id,
                        Title = title,
                        Body = body,
                        Category = string.IsNullOrWhiteSpace(category) ? "Update" : category,
                        CreatedAt = createdAt,
                        DisplayDate = displayDate
                    });
                }

                return true;
            }
            catch
            {
                // An exception thrown partway through discards any entries already added before
                // returning false.
                entries = new List<LauncherChangelogEntry>();
                return false;
            }
        }

        public static HashSet<int> LoadReadIds(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return new HashSet<int>();
                }

                // An oversized file is ignored and read as an empty set rather than loaded.
                if (new FileInfo(path).Length > LauncherSecurity.MaxLocalStateBytes)
                {
                    return new HashSet<int>();
                }

                ChangelogReadState state = JsonConvert.DeserializeObject<ChangelogReadState>(File.ReadAllText(path));
                // A null state or a null array yields an empty set.
                return new HashSet<int>((state?.readIds ?? new int[0]).Where(id => id > 0));
            }
            catch
            {
                return new HashSet<int>();
            }
        }

        public static void SaveReadIds(string path, IEnumerable<int> ids)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Ids are deduplicated and only the 100 highest are kept, so the file stays bounded.
            // For example, ids 5, 3, 5, 0 are saved as [5, 3].
            ChangelogReadState state = new ChangelogReadState
            {
                readIds = ids.Where(id => id > 0).Distinct().OrderByDescending(id => id).Take(100).ToArray()
            };
            File.WriteAllText(path, JsonConvert.SerializeObject(state, Formatting.Indented));
        }

        public static bool HasUnread(IEnumerable<LauncherChangelogEntry> entries, IEnumerable<int> readIds)
        {
            HashSet<int> read = new HashSet<int>(readIds ?? new int[0]);
            // Null entries and entries with non-positive ids never count as unread. A null readIds
            // makes every valid entry unread.
            return entries != null && entries.Any(entry => entry != null && entry.Id > 0 && !read.Contains(entry.Id));
        }

        private static string CleanText(string value, int maxLength)
        {
            // Newlines become spaces after sanitizing so each field renders on one line. The final
            // Substring enforces maxLength again after the trim.
            string cleaned = LauncherSecurity.SanitizeDisplayText(value, maxLength).Replace("\n", " ").Trim();
            return cleaned.Length <= maxLength ? cleaned : cleaned.Substring(0, maxLength);
        }

        /// <summary>
        /// The lowercase property name is the key written to the read-state file.
        /// </summary>
        private class ChangelogReadState
        {
            public int[] readIds { get; set; }
        }
    }
}
