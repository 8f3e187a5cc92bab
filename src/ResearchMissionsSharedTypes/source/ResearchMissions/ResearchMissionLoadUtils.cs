using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ResearchMissionsSharedTypes.source.ResearchMissions
{
    // The mission config ids of one group, as read from the root config document.
    public class MissionIdGroup
    {
        public string GroupId;
        public IReadOnlyList<string> ResearchMissionConfigIds;
    }

    public static class ResearchMissionLoadUtils
    {
        public delegate bool TryGetMission(string missionConfigId, out ResearchMission mission);

        // Reads each (group key, JSON list of mission config ids) entry; entries that do not parse are logged and skipped.
        public static IReadOnlyList<MissionIdGroup> DeserializeMissionIdGroups(IEnumerable<(string key, string json)> configEntries, Action<string> log)
        {
            var groups = new List<MissionIdGroup>();
            foreach (var (key, json) in configEntries)
            {
                List<string> missionIds = null;
                try
                {
                    missionIds = JsonConvert.DeserializeObject<List<string>>(json ?? "");
                }
                catch (JsonException e)
                {
                    log?.Invoke($"Research mission group '{key}' could not be read: {e.Message}");
                    continue;
                }

                if (missionIds == null)
                {
                    log?.Invoke($"Research mission group '{key}' has no mission ids.");
                    continue;
                }

                groups.Add(new MissionIdGroup { GroupId = key, ResearchMissionConfigIds = missionIds });
            }
            return groups;
        }

        // Builds the mission groups from the loaded missions; ids without a loaded mission are logged and left out.
        public static IReadOnlyList<MissionGroup> LoadMissionGroupsFromMissionIdGroups(IEnumerable<MissionIdGroup> missionIdGroups, TryGetMission tryGetMission, Action<string> log)
        {
            var groups = new List<MissionGroup>();
            foreach (var idGroup in missionIdGroups)
            {
                var missions = new List<ResearchMission>();
                foreach (var missionId in idGroup.ResearchMissionConfigIds)
                {
                    if (tryGetMission(missionId, out var mission) && mission != null)
                    {
                        mission.MissionId = missionId;
                        missions.Add(mission);
                    }
                    else
                    {
                        log?.Invoke($"Research mission '{missionId}' of group '{idGroup.GroupId}' was not loaded.");
                    }
                }
                groups.Add(new MissionGroup { GroupId = idGroup.GroupId, Missions = missions });
            }
            return groups;
        }
    }
}
