// Stand-in for the JumpList library (not served by any registry here): the members the custom
// title plug-in calls. The real automatic-destinations file format would outgrow its callers, so
// this reads a plain text file instead: one entry a line, "<last modified, ISO 8601>\t<path>".
// The application id is the file's name without its extension.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JumpList.Automatic;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path) => new()
        {
            SourceFile = path,
            AppId = new AppIdInfo { AppId = Path.GetFileNameWithoutExtension(path) },
            DestListEntries = File.ReadAllLines(path).Where(line => line.Contains('\t')).Select(line => line.Split('\t', 2))
                .Select(fields => new DestListEntry { LastModified = DateTimeOffset.Parse(fields[0]), Path = fields[1] }).ToList()
        };
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public string SourceFile { get; set; }
        public AppIdInfo AppId { get; set; }
        public List<DestListEntry> DestListEntries { get; set; }
    }

    public class AppIdInfo
    {
        public string AppId { get; set; }
    }

    public class DestListEntry
    {
        public string Path { get; set; }
        public DateTimeOffset LastModified { get; set; }
    }
}
