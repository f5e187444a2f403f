/*
 * Tracks segments listed in a live segments.csv, keeping accepted lines keyed by file name and
 * appending newly accepted ones to history.csv. Read and Reset share that state under one lock.
 * Recover needs no instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanraro;

public sealed class SegmentLedger(string folder)
{
    string directory = folder;
    readonly object gate = new();
    readonly SortedDictionary<string, string> retained = new(StringComparer.Ordinal);
    /// <summary>
    /// The greatest file name accepted so far; names that sort at or below it are ignored, and it
    /// stays put when retained files vanish.
    /// </summary>
    string highest = "";
    static string Key(string line)
    {
        var end = line.LastIndexOf(',');
        if (end <= 0) return "";
        var start = line.LastIndexOf(',', end - 1);
        // For "a,b.ts",10,20 the key is a,b.ts; a line with fewer than two commas gives an empty
        // key.
        return start > 0 ? Path.GetFileName(line[..start].Trim('"').Replace("\"\"", "\"")) : "";
    }
    public string[] Read()
    {
        lock (gate)
        {
            foreach (var gone in retained.Keys.Where(k => !File.Exists(Path.Combine(directory, k))).ToArray())
                retained.Remove(gone);
            var archived = new List<string>();
            foreach (var line in Media.ReadLiveList(Path.Combine(directory, "segments.csv")))
            {
                var file = Key(line);
                if (retained.ContainsKey(file) || string.CompareOrdinal(file, highest) <= 0 ||
                    Media.ParseSegmentLine(line, directory, 0) is null) continue;
                if (!File.Exists(Path.Combine(directory, file))) continue;
                highest = file;
                retained[file] = line;
                archived.Add(line);
            }
            if (archived.Count > 0)
                File.AppendAllLines(Path.Combine(directory, "history.csv"), archived);
            // Lines come back in ordinal file-name order because retained is sorted.
            return retained.Values.ToArray();
        }
    }
    public void Reset()
    {
        lock (gate)
        {
            retained.Clear();
            highest = "";
        }
    }
    /// Rebuilds recording order for an interrupted save without keeping
    /// overwritten same-name segments.
    public static string[] Recover(string folder)
    {
        var archive = File.Exists(Path.Combine(folder, "history.csv"))
            ? Media.ReadLiveList(Path.Combine(folder, "history.csv")) : [];
        var live = File.Exists(Path.Combine(folder, "segments.csv"))
            ? Media.ReadLiveList(Path.Combine(folder, "segments.csv")) : [];
        // Reversing before DistinctBy keeps the last line for each name, so history a,b and live
        // b,c give a,b,c with b taken from the live list.
        return archive.Concat(live).Reverse().DistinctBy(Key).Reverse()
            .Where(line => File.Exists(Path.Combine(folder, Key(line)))).ToArray();
    }
}
