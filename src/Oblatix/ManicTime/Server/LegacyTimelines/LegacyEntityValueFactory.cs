/*
 * Builds EntityValues for legacy folders, groups, group lists and activities. Each resource field
 * is mapped to a camel-cased key. Legacy ids are turned into entity ids through the id-to-Change
 * dictionaries passed in. Groups and activities also bring in keys parsed from their XML text data
 * by LegacyEntityTextDataHelper.
 */
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Server.Resources;
using System.Linq;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder) =>
        EntityValues.CreateNonNullValues([new KeyValuePair<string, object>("name", folder.DisplayName),
            new KeyValuePair<string, object>("color", folder.Color), new KeyValuePair<string, object>("key", folder.DisplayKey)]);

    /// <summary>
    /// folders[id] uses the dictionary indexer. A FolderId missing from the dictionary throws
    /// KeyNotFoundException.
    /// </summary>
    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        var fromTextData = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
        // The positional pattern deconstructs each pair and matches key "name" with a non-null
        // value. DisplayName is appended only when the text data has no such name, so a name from
        // the text data wins.
        var collection = fromTextData.All(
                static a => a is not ("name", { }))
            ? fromTextData.Append(new KeyValuePair<string, object>("name", group.DisplayName))
            : fromTextData;
        return EntityValues.CreateNonNullValues(
        [
            .. collection.Append(new KeyValuePair<string, object>("color", group.Color)).Append(new KeyValuePair<string, object>("skipColor", group.SkipColor)).Append(new KeyValuePair<string, object>("icon16", group.Icon16)).Append(new KeyValuePair<string, object>("icon32", group.Icon32))
                .Append(new KeyValuePair<string, object>("folderId", group.FolderId is{} id ? folders[id].EntityId : null))
                .Append(new KeyValuePair<string, object>("key", group.DisplayKey))
        ]);
    }

    /// <summary>
    /// The group ids keep their order, and each must be present in the groups dictionary or the
    /// indexer throws.
    /// </summary>
    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups) =>
        EntityValues.CreateNonNullValues([
            new KeyValuePair<string, object>("color", groupList.Color), new KeyValuePair<string, object>("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray())
        ]);

    /// <summary>
    /// Activities whose start and end give no valid time interval produce null. Otherwise the
    /// text-data pairs come first, followed by name, group, group list, active flag and the
    /// interval field.
    /// </summary>
    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
    {
        var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (timeInterval is null)
        {
            return null;
        }

        return EntityValues.CreateNonNullValues(
        [
            .. LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
                .Append(new KeyValuePair<string, object>("name", setName ? activity.DisplayName : null))
                .Append(new KeyValuePair<string, object>("groupId", activity.GroupId is { } id ? groups[id].EntityId : null))
                .Append(new KeyValuePair<string, object>("groupListId", activity.GroupListId is {} groupListId ? groupLists[groupListId].EntityId : null))
                .Append(new KeyValuePair<string, object>("isActive", activity.IsActive))
                .Append(timeInterval.CreateFieldValue())
        ]);
    }
}
