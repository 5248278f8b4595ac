/*
 * Data shapes for the music AI service: a school's status record, an exam with its courses, each
 * course's resources and their speed variants, a local cache entry, and the temporary
 * object-storage credentials the service returns. MusicAICacheComparer makes cache entries equal
 * by id alone, so set operations or Distinct over a list of entries treat two records with the
 * same id as one, whatever their url or status.
 */
using IXRARIX.ExamServer.DI;
using IXRARIX.ExamServer.Helpers;
using IXRARIX.ExamServer.Services;
using ICSharpCode.SharpZipLib.Zip;
using IXRARIX.ExamServer.Models;
using IXRARIX.ExamLibrary.Models;
using System.Runtime.Versioning;

namespace IXRARIX.ExamServer.Services
{
    public class MusicAIStatus
    {
        public int id { get; set; }
        public string name { get; set; }
        public string contactName { get; set; }
        public string phoneNumber { get; set; }
        public string code { get; set; }
        public string type { get; set; }
        public int serialNumber { get; set; }
        public string province { get; set; }
        public string city { get; set; }
        public string county { get; set; }
        public string address { get; set; }
        public string localCacheIp { get; set; }
        public int cacheStatus { get; set; }
        public string heartTime { get; set; }
    }

    /// <summary>
    /// Tree of exam, courses, resources and speed variants; every level starts with an empty list.
    /// </summary>
    public class MusicAIExam
    {
        public int id { get; set; }
        public string name { get; set; }
        public int status { get; set; }
        public List<MusicAICourses> courses { get; set; } = new List<MusicAICourses>();
    }

    public class MusicAICourses
    {
        public int schoolBookLessonCourseId { get; set; }
        public string schoolBookName { get; set; }
        public string schoolBookLessonName { get; set; }
        public string schoolBookLessonCourseName { get; set; }
        public int musicSongCacheConfigId { get; set; }
        public int schoolBookScoreGroupId { get; set; }
        public string schoolBookScoreGroupName { get; set; }
        public int type { get; set; }
        public List<MusicAIResource> resources { get; set; } = new List<MusicAIResource>();
    }

    public class MusicAIResource
    {
        public int id { get; set; }
        public int schoolBookLessonCourseId { get; set; }
        public int scoreGroupId { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string alongType { get; set; }
        public int serialNumber { get; set; }
        public string resoucrcesPath { get; set; }
        public string fullResoucrcesPath { get; set; }
        public List<MusicAISpeedResource> speedResources { get; set; } = new List<MusicAISpeedResource>();
    }

    public class MusicAISpeedResource
    {
        public int id { get; set; }
        public int schoolBookLessonCourseResourcesId { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Null when no speed is given for this variant.
        /// </summary>
        public double? speed { get; set; }
        public string resourcesPath { get; set; }
        public string otherPath { get; set; }
    }

    /// <summary>
    /// Equality uses id only, compared as an ordinal, case-sensitive string; a null argument makes
    /// Equals false, even when both are null, while two entries whose ids are both null count as
    /// equal.
    /// </summary>
    public class MusicAICacheComparer : IEqualityComparer<MusicAICache>
    {
        public bool Equals(MusicAICache x, MusicAICache y)
        {
            if (x == null || y == null)
            {
                return false;
            }

            return x.id == y.id;
        }

        /// <summary>
        /// Consistent with Equals: equal ids give equal hashes, and a null id hashes to 0; obj
        /// itself must not be null. Example: Distinct with this comparer over entries with ids a,
        /// b, a keeps the first a and b.
        /// </summary>
        public int GetHashCode(MusicAICache obj)
        {
            return obj.id?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// examId, fileId, resourceId, courseId and groupId are ints, while id and evaluationId are
    /// strings; only id takes part in comparison.
    /// </summary>
    public class MusicAICache
    {
        public string evaluationId { get; set; }
        public string id { get; set; }
        public int examId { get; set; }
        public string url { get;set; }
        public int status { get;set; }
        public string bookName { get; set; }
        public string lessonName { get; set; }
        public string groupName { get; set; }
        public string name { get; set; }
        public string school { get; set; }
        public int fileId { get; set; }
        public int resourceId { get; set; }
        public int courseId { get; set; }
        public int groupId { get; set; }
    }

    /// <summary>
    /// Temporary credentials and bucket details; expiration is kept as a string, so checking it
    /// against the clock requires parsing it first.
    /// </summary>
    public class MusicAIAliyunOssSts
    {
        /// <summary>
        /// 临时ak
        /// </summary>
        public string accessKeyId { get; set; }

        /// <summary>
        /// 临时sk
        /// </summary>
        public string accessKeySecret { get; set; }

        /// <summary>
        /// 安全token
        /// </summary>
        public string securityToken { get; set; }

        /// <summary>
        /// 授权过期日期
        /// </summary>
        public string expiration { get; set; }

        /// <summary>
        /// OSS刷新后的Bucket
        /// </summary>
        public string bucket { get; set; } 

        /// <summary>
        /// OSS刷新后的EndPoint
        /// </summary>
        public string ossEndpoint { get; set; } 

        /// <summary>
        /// OSS刷新后的Region
        /// </summary>
        public string region { get; set; } 

        /// <summary>
        /// OSS刷新后的AccessType -public | private
        /// </summary>
        public string routeType { get; set; }
    }
}
