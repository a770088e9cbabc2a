/*
 * Builds absolute links to the server's API, each under "/api/", for the resources that clients
 * call. Each public method passes a relative path, and sometimes query parameter names, to
 * CreateUri. CreateUri makes the path absolute through UrlHelper and adds a query template of
 * name={name} placeholders. Methods that take query values then replace those placeholders with
 * the values. IDs and keys are joined into the path as they are given.
 */
using System;
using System.Linq;
using System.Xml;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Links
{
    public class Uris(UrlHelper urlHelper) : IUris
    {
        public string Home()
        {
            return CreateUri("");
        }

        public string Timelines()
        {
            return CreateUri("timelines");
        }

        public string Token()
        {
            return CreateUri("token");
        }

        public string Environments()
        {
            return CreateUri("environments");
        }

        public string Environment(string environmentId)
        {
            return CreateUri("environments/" + environmentId);
        }

        public string Screenshots()
        {
            return CreateUri("screenshots");
        }

        public string ScreenshotsEnvironment(string environmentId)
        {
            return CreateUri("screenshots/" + environmentId);
        }

        public string ScreenshotsByQuery(string environmentId)
        {
            return CreateUri("screenshots/" + environmentId + "/byquery");
        }

        public string ListScreenshots(string environmentId)
        {
            return CreateUri("screenshots/" + environmentId + "/list");
        }

        public string ListScreenshotsUpdates(string environmentId, string updatedAfterTimestamp)
        {
            // The template ends in "/list?updatedAfterTimestamp={updatedAfterTimestamp}", and the
            // Replace puts the caller's string into it unchanged.
            var listScreenShotsUri = CreateUri("screenshots/" + environmentId + "/list", "updatedAfterTimestamp");
            return listScreenShotsUri.Replace("{updatedAfterTimestamp}", updatedAfterTimestamp);
        }

        public string Screenshot(string environmentId, string fileName)
        {
            return CreateUri("screenshots/" + environmentId + "/" + fileName);
        }

        public string GenerateScreenshotThumbnails(string environmentId)
        {
            return CreateUri("screenshots/" + environmentId + "/generateThumbnails");
        }

        public string Timeline(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey);
        }

        public string TimelineChanges(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey + "/changes");
        }

        public string TimelineActivities(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey + "/activities");
        }
        
        public string TimelineActivityUpdates(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey + "/activityupdates");
        }

        public string TimelineUpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence? updatedAfterTimestamp)
        {
            // Without a timestamp the link carries only fromTime and toTime.
            var timelineUri = updatedAfterTimestamp is null
                ? CreateUri("timelines/" + timelineKey + "/activities", "fromTime", "toTime")
                : CreateUri("timelines/" + timelineKey + "/activities", "fromTime", "toTime", "updatedAfterTimestamp");

            // XmlConvert with Unspecified writes the times in XML date-time form with no zone
            // offset, so the server reads them as the same wall-clock values.
            return timelineUri
                .Replace("{fromTime}", XmlConvert.ToString(fromTime, XmlDateTimeSerializationMode.Unspecified))
                .Replace("{toTime}", XmlConvert.ToString(toTime, XmlDateTimeSerializationMode.Unspecified))
                .Replace("{updatedAfterTimestamp}", updatedAfterTimestamp?.Format() ?? "");
        }

        public string TimelineProperties(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey + "/properties");
        }

        public string TagCombinationList()
        {
            return CreateUri("tagcombinationlist");
        }

        public string ClientState()
        {
            return CreateUri("clientState");
        }

        public string ClientSettings()
        {
            return CreateUri("clientSettings");
        }

        public string AvailableTagcombinationList()
        {
            return CreateUri("availabletagcombinationlist");
        }
        
        /// <summary>
        /// The relative path goes after "/api/", and the query template is appended to the absolute
        /// URL without further encoding.
        /// </summary>
        private string CreateUri(string path, params string[] parameters)
        {
            var url = urlHelper.GetAbsoluteUrl("/api/" + path);
            var queryParameters = CreateParameters(parameters);
            return url + queryParameters;
        }

        private static string CreateParameters(string[] parameters)
        {
            // A null or empty parameter array gives no '?' at all, so links without parameters end
            // at the path.
            if(parameters is not {Length: > 0})
                return string.Empty;

            // The triple braces produce literal braces around each name, so ["fromTime", "toTime"]
            // becomes "fromTime={fromTime}&toTime={toTime}".
            var uriParameters = string.Join("&", parameters.Select(parameter => $"{parameter}={{{parameter}}}").ToArray());

            return $"?{uriParameters}";
        }
    }
}
