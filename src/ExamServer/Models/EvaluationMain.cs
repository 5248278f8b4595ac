using System.Collections.Generic;
using LantaZa.SDK.Models;

namespace IXRARIX.ExamServer.Models
{
    /// <summary>
    /// Top-level exam package; the hash, size and count fields let a client decide whether its
    /// local copy is stale without downloading everything again.
    /// </summary>
    public class EvaluationMain
    {
        /// <summary>
        /// time/region/id.evaluation
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// Parent record id, distinct from id; it is copied into MusicAI.pid for the scoring task.
        /// </summary>
        public string pid { get; set; }

        /// <summary>
        /// 考试名称
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 考试类型，1期末考（包括区级和校级联）、2区调研、3校调研
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// 考试发布人名字
        /// </summary>
        public string owner { get; set; }

        /// <summary>
        /// 考试发布人id
        /// </summary>
        public string ownerId { get; set; }

        public string ownerName { get; set; }

        public string ownerPicture { get; set; }

        /// <summary>
        /// 发布人所属区域ID
        /// </summary>
        public string areaId { get; set; }

        /// <summary>
        /// local
        /// </summary>
        public string scope { get; set; }

        /// <summary>
        /// Six Code
        /// </summary>
        public string scode { get; set; }

        /// <summary>
        /// Assessment rules for the arts subject; may be null when the exam has none.
        /// </summary>
        public ArtSetting artSetting { get; set; }

        /// <summary>
        /// Music AI scoring task attached to this exam; may be null when no recording is scored.
        /// </summary>
        public MusicAI music { get; set; }

        /// <summary>
        ///  考试任务timestamp
        /// </summary>
        public long dataTime { get; set; }
        /// <summary>
        /// Size paired with dataTime for the main task data, separate from the attachment totals
        /// below.
        /// </summary>
        public long dataSize { get; set; }

        /// <summary>
        /// 考试附件下载timelong
        /// </summary>
        public long blobTime { get; set; }

        /// <summary>
        /// 考试附件tatalsize
        /// </summary>
        public long blobSize { get; set; }

        /// <summary>
        /// Number of attachment files that blobSize totals.
        /// </summary>
        public long blobCount { get; set; }

        /// <summary>
        /// Compared with blobLastHash to tell whether the attachments changed since the last
        /// download.
        /// </summary>
        public string blobHash { get; set; }

        public string blobLastHash { get; set; }

        /// <summary>
        /// 考试学生数
        /// </summary>
        public int studentCount { get; set; }

        /// <summary>
        /// 考试文件总数
        /// </summary>
        public int paperCount { get; set; }

        /// <summary>
        /// 表示 本次考试下所有文件的hash进行join 产生的hash值,用来快速校验考试下文件的普通性
        /// </summary>
        public string grouplistHash { get; set; }

        /// <summary>
        /// 表示考试主任务记录经过json serialize 格式化生成的hash值,用来快速校验考试的主任务是否有更新
        /// </summary>
        public string dataHash { get; set; }

        /// <summary>
        /// 6位随机码 用来快速抢答
        /// </summary>
        public string shortCode { get; set; }

        /// <summary>
        /// 单词打开考试任务的 主键 8-10位
        /// </summary>
        public string openCode { get; set; }

        /// <summary>
        /// 考试最晚提交时间
        /// </summary>
        public long examDeadline { get; set; }

        /// <summary>
        /// Kept as an int flag controlling whether students may answer again.
        /// </summary>
        public int reanswer { get; set; }

        /// <summary>
        /// php web version  0 定义考试 1 发布任务 2 学生接受反馈 3 完成考试任务
        /// </summary>
        public int status { get; set; }

        /// <summary>
        /// Subjects, activities and groups start as empty lists, so an exam with none of them
        /// serializes as empty arrays rather than null.
        /// </summary>
        public List<SubjectExam> subjects { get; set; } = new List<SubjectExam>();

        /// <summary>
        /// 扩展活动
        /// </summary>
        public List<ClientExtendActivity> activities { get; set; } = new List<ClientExtendActivity>();

        /// <summary>
        /// Classes or groups taking part; each entry only carries id and name.
        /// </summary>
        public List<EvaluationGroupListDto> grouplist { get; set; } = new List<EvaluationGroupListDto>();
    }

    /// <summary>
    /// Minimal id and name pair reused for both group lists and exam classes.
    /// </summary>
    public class EvaluationGroupListDto
    {
        public string id { get; set; }

        public string name { get; set; }
    }

    /// <summary>
    /// 给Client端
    /// </summary>
    public class EvaluationClient : EvaluationMain
    {

        /// <summary>
        /// 学生下载这个文件开始时间
        /// </summary>
        public long stime { get; set; }

        /// <summary>
        /// 学生下载这个文件完成时间
        /// </summary>
        public long etime { get; set; }


    }

    public class SubjectExam
    {
        /// <summary>
        /// 考试id,考试主表主键
        /// </summary>
        public string examId { get; set; }

        /// <summary>
        /// 考试名称
        /// </summary>
        public string examName { get; set; }

        /// <summary>
        /// 科目ID，subject_id
        /// </summary>
        public string subjectId { get; set; }

        /// <summary>
        /// Integer ordering flag shared with EvaluationExam.disorder.
        /// </summary>
        public int disorder { get; set; }


        /// <summary>
        /// 科目名称
        /// </summary>
        public string subjectName { get; set; }

        public List<CommonPaper> papers { get; set; } = new List<CommonPaper>();

    }

    /// <summary>
    /// Fields common to server-side and client-side activity records.
    /// </summary>
    public class CommonActivity
    {
        /// <summary>
        /// 记录id
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// 活动ID evaluation+exam+type
        /// </summary>
        public string activityId { get; set; }

        /// <summary>
        /// 活动名称
        /// </summary>
        public string activityName { get; set; }

        /// <summary>
        /// 对应activity_extend表type字段
        /// </summary>
        public string type { get; set; }
    }
    /// <summary>
    /// Server-side activity; its papers carry no per-file hash list.
    /// </summary>
    public class ExtendActivity : CommonActivity
    {
        public List<CommonPaper> papers { get; set; } = new List<CommonPaper>();

    }

    /// <summary>
    /// Client-side activity; each paper also lists its files with hashes so a download can be
    /// verified file by file.
    /// </summary>
    public class ClientExtendActivity : CommonActivity
    {
        public List<ExtendActivityPaper> papers { get; set; } = new List<ExtendActivityPaper>();

    }


    /// <summary>
    /// Music AI task for one question; students may sing from the required list or the optional
    /// list.
    /// </summary>
    public class MusicAI
    {
        /// <summary>
        /// 任务id
        /// </summary>
        public string taskId { get; set; }

        /// <summary>
        /// 考试id
        /// </summary>
        public string examId { get; set; }

        /// <summary>
        /// 评价任务 id
        /// </summary>
        public string pid { get; set; }

        /// <summary>
        /// 考试名称
        /// </summary>
        public string examName { get; set; }

        /// <summary>
        /// 题目id
        /// </summary>
        public string questionId { get; set; }

        /// <summary>
        /// 题目名称
        /// </summary>
        public string questionName { get; set; }

        /// <summary>
        /// 指定歌谱
        /// </summary>
        public List<AISong> mustSong { get; set; } = new List<AISong>();

        /// <summary>
        /// 自选歌谱
        /// </summary>
        public List<AISong> optionSong { get; set; } = new List<AISong>();
    }

    public class AISong
    {
        /// <summary>
        /// 歌谱ID
        /// </summary>
        public string songId { get; set; }

        /// <summary>
        /// 歌谱名字
        /// </summary>
        public string songName { get; set; }
    }

    /// <summary>
    /// Per-subject exam view sent to a student, with the download start and end times recorded by
    /// the client.
    /// </summary>
    public class EvaluationExam
    {
        /// <summary>
        /// 考试id
        /// </summary>
        public string examId { get; set; }

        public string examName { get; set; }

        /// <summary>
        /// 主表id
        /// </summary>
        public string evaluationId { get; set; }

        /// <summary>
        /// 任务科目
        /// </summary>
        public string subjectId { get; set; }
        public string subjectName { get; set; }

        /// <summary>
        /// 发布人
        /// </summary>
        public string owner { get; set; }
        public string scope { get; set; }

        /// <summary>
        /// 下载文件开始
        /// </summary>
        public long stime { get; set; }

        /// <summary>
        /// 下载文件结束
        /// </summary>
        public long etime { get; set; }

        /// <summary>
        /// 固定
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// Holds ExtendActivityPaper (paperId, paperName and its blobs), a CommonPaper with file list.
        /// </summary>
        public List<ExtendActivityPaper> papers { get; set; } = new List<ExtendActivityPaper>();

        public List<EvaluationGroupListDto> classes { get; set; } = new List<EvaluationGroupListDto>();
        public int disorder { get; set; }
    }

    /// <summary>
    /// Paper description shared by subjects and activities; blob is the storage path and local is
    /// where the copy sits on this machine.
    /// </summary>
    public class CommonPaper
    {
        public string paperId { get; set; }

        /// <summary>
        /// Json
        /// </summary>
        public string paperName { get; set; }

        /// <summary>
        /// 存储路径
        /// </summary>
        public string blob { get; set; }

        /// <summary>
        /// Compared with a local file's hash to decide whether it must be downloaded again.
        /// </summary>
        public string paperHash { get; set; }

        public string local { get; set; }

        /// <summary>
        /// limitTime below is in minutes, so the value 20 means a 20-minute limit.
        /// </summary>
        public int questionCount { get; set; }
        /// <summary>
        /// 限时提交时间，值20，单位min
        /// </summary>
        public long limitTime { get; set; }
    }

    public class ExtendActivityPaper : CommonPaper
    {
        public List<BlobHashInfo> blobs { get; set; } = new List<BlobHashInfo>();
    }

    /// <summary>
    /// One downloaded file with its remote path, local copy, byte size and hash; last holds a
    /// numeric last-modified marker.
    /// </summary>
    public class BlobHashInfo
    {
        public string path { get; set; }

        public string local { get; set; }

        public long size { get; set; }

        public string hash { get; set; }

        public long last { get; set; }

    }

    /// <summary>
    /// One audit entry; optPerval and optAftval store the value before and after the change as
    /// text.
    /// </summary>
    public class OperationRecord
    {
        /// <summary>
        /// timestamp + uuid + optType + optval + examId + scope
        /// </summary>
        public string id { get; set; }

        public string examId { get; set; }

        public string examName { get; set; }


        /// <summary>
        /// "yyyy-MM-dd HH:mm:ss.fffffff"
        /// </summary>
        public string optTime { get; set; }

        /// <summary>
        /// Free text, so any consistent set of names can be used.
        /// </summary>
        public string optType { get; set; }

        public string optPerval { get; set; }
        public string optAftval { get; set; }

        public string optUser { get; set; }

        public string deviceId { get; set; }




    }

    /// <summary>
    /// One student's answers for an activity; the meaning of surveyId and originalId depends on
    /// type, as noted below.
    /// </summary>
    public class ActivityResultSubmit
    {

        /// <summary>
        /// Time the student spent; the unit is not fixed here.
        /// </summary>
        public long costTime { get; set; }
        public string settingId { get; set; }

        public string studentId { get; set; }

        public string school { get; set; }

        public string evaluationId { get; set; }

        public string activityId { get; set; }

        //问卷是投票活动下自创问卷的ID   投票是投票活动的ID

        public string type { get; set; }

        /// <summary>
        /// 自创的问卷ID  或者校联活动的ID
        /// </summary>
        public string originalId { get; set; }

        /// <summary>
        /// 问卷是 问卷活动的ID 投票是投票活动下问卷的ID
        /// </summary>
        public string surveyId { get; set; }


        /// <summary>
        /// Set for vote activities; the survey fields carry the ids in the survey case.
        /// </summary>
        public string voteId { get; set; }

        public List<ActivityPaper> papers { get; set; } = new List<ActivityPaper>();

    }

    /// <summary>
    /// 单套试卷
    /// </summary>
    public class ActivityPaper
    {
        /// <summary>
        /// Groups the item results that belong to one paper.
        /// </summary>
        public string paperId { get; set; }
        public List<PaperItemResult> items { get; set; } = new List<PaperItemResult>();
    }
    /// <summary>
    /// 单道题目
    /// </summary>
    public class PaperItemResult
    {
        /// <summary>
        /// 选择题内部ID
        /// </summary>
        public string itemId { get; set; }

        /// <summary>
        /// 客观题答案填空题直接存储文件名客观题存储Hash(实操题小节曲谱）
        /// </summary>
        public List<string> answer { get; set; } = new List<string>();
        //单个文件的Hash
        public string blob { get; set; }
        /// <summary>
        /// Distinguishes the item kinds, and with them how answer and blob are read.
        /// </summary>
        public string type { get; set; }
    }
}
