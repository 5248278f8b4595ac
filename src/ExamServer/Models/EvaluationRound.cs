/*
 * Data shapes for an evaluation: a round's settings and progress counters, the groups and members
 * assigned to it, the per-student result record that nests a music AI result, subject results and
 * extended activity results, and a logged-in teacher with the schools and tokens attached to it.
 * None of the types has behaviour; they carry values between JSON payloads and storage. The result
 * side is layered: EvaluationStudent holds who and where, EvaluationStudentResult adds progress
 * and the nested results, and every nested result inherits timing, submit state and push state
 * from EvaluationResult. Collection properties start empty, so a new object can be filled without
 * null checks.
 */
using System.Text.Json.Serialization;

namespace IXRARIX.ExamServer.Models
{
    [System.Reflection.Obfuscation(Exclude = false)]
    public class EvaluationRound
    {
    }

    /// <summary>
    /// Settings and live counters of one round; evaluationId ties it to its evaluation, and
    /// activate and countdownType take the small codes listed at those fields.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false)]
    public class EvaluationRoundSetting
    {
        public string id { get; set; }

        public string evaluationId { get; set; }

        //未激活-0  激活-1 结束-2
        public int activate { get; set; }

        //非倒计时-0  倒计时-1  截止时间-2
        public int countdownType { get; set; }

        /// <summary>
        /// countdown, deadline and startline are plain longs; this type fixes no unit for them and
        /// checks no order between startline and deadline.
        /// </summary>
        public long countdown { get; set; }

        public long deadline { get; set; }

        public long startline { get; set; }

        public long createTime { get; set; }

        public int studentCount { get; set; }

        public int classCount { get; set; }

        //完成数
        public int finisheCount { get; set; }

        //进行数
        public int doingCount { get; set; }

        public int disorder { get; set; }

        /// <summary>
        /// Starts as an empty list, so a setting built in code or read from JSON without this
        /// property has a usable list; an explicit JSON null still sets it to null.
        /// </summary>
        public List<EvaluationGroupListDto> groupList { get; set; } = new List<EvaluationGroupListDto>();
    }

    /// <summary>
    /// One person in a group, student or teacher by the type code; evaluationId and roundId record
    /// which evaluation and round the entry belongs to.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false)]
    public class EvaluationMember
    {
        public string id { get; set; }

        public string schoolId { get; set; }

        public string name { get; set; }
        //学生-3  教师-1
        public int type { get; set; }

        public string gender { get; set; }

        public string classId { get; set; }

        public string className { get; set; }

        public string periodId { get; set; }

        public string evaluationId { get; set; }

        public string roundId { get; set; }

        public int year { get; set; }
    }

    /// <summary>
    /// A named group within a period and year, holding its members; type defaults to "class"
    /// whenever it is not set, including when a JSON payload omits it.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false)]
    public class EvaluationGroupList
    {
        public string id { get; set; }

        public string name { get; set; }

        public string periodId { get; set; }

        //review-评论任务  class-班级测评任务  grade-年级测评任务  school-校际测评任务
        public string type { get; set; } = "class";

        public string scope { get; set; }

        public string school { get; set; }

        public int year { get; set; }

        /// <summary>
        /// Starts empty; each EvaluationMember carries its own periodId and year, and nothing here
        /// keeps them in step with the group's values.
        /// </summary>
        public List<EvaluationMember> members { get; set; } = new List<EvaluationMember>();
    }
	
	/// <summary>
	/// Identity and placement of a student within an evaluation, shared by the result record that
	/// derives from it; being abstract, it is never created on its own.
	/// </summary>
	[System.Reflection.Obfuscation(Exclude = false)]
    public abstract class EvaluationStudent
    {
        public string id { get; set; }

        public string schoolId { get; set; }

        public string evaluationId { get; set; }

        public string pid { get; set; }

        public string studentId { get; set; }

        public string studentName { get; set; }

        public string classId { get; set; }

        public string className { get; set; }

        public string ownerId { get; set; }

        public string scope { get; set; }

        public string type { get; set; }
    }

    /// <summary>
    /// A student's whole outcome for an evaluation: overall finished and pushed flags and start
    /// time, plus the results of each kind.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false)]
    public class EvaluationStudentResult: EvaluationStudent
    {
        public int finished { get; set; }

        public long startTime { get; set; }

        public int pushed { get; set; }

        public EvaluationMusicAIResult musicAIResult { get; set; }//nullable

        /// <summary>
        /// EvaluationSubjectResult and its base declare no Equals or GetHashCode, so this set
        /// compares by reference: two result objects with the same id both stay in the set.
        /// </summary>
        public HashSet<EvaluationSubjectResult> subjectResults { get; set; } = new HashSet<EvaluationSubjectResult>();

        public List<ExtendActivityResult> activityResults { get; set; } = new List<ExtendActivityResult>();
    }

    /// <summary>
    /// Flat pairing of a student with one exam paper and its subject, with the same exam, subject
    /// and paper fields that EvaluationSubjectResult carries but without answers or timing.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false)]
    public class EvaluationStudentPaper
    {
        public string id { get; set; }

        public string studentId { get; set; }

        public string studentName { get; set; }

        public string classId { get; set; }

        public string className { get; set; }

        public string evaluationId { get; set; }

        public string examId { get; set; }

        public string examName { get; set; }

        public string subjectId { get; set; }

        public string subjectName { get; set; }

        public string paperId { get; set; }

        public string paperName { get; set; }

        public int questionCount { get; set; }
    }

    /// <summary>
    /// Common part of every nested result kind: cost, submit state, timestamps and push state. The
    /// finished codes listed below include negative values, so a test like finished &gt; 0 is not
    /// the same as finished != 0.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false)]
    public abstract class EvaluationResult
    {
        /// <summary>
        /// 耗时
        /// </summary>
        public long costTime { get; set; }

        /// <summary>
        /// 提交 1 | 重答 0  -2 test | 3 已取消 | -1学生端本地答案
        /// </summary>
        public int finished { get; set; }

        public string evaluationId { get; set; }

        public long submitTime { get; set; }

        public long createTime { get; set; }

        /// <summary>
        /// 是否已推送 
        /// </summary>
        public int pushed { get; set; }
    }

    /// <summary>
    /// Result of one music AI question, tied to its task and question by id.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false)]
    public class EvaluationMusicAIResult: EvaluationResult
    {
        public string id { get; set; }

        public string taskId { get; set; }

        public string questionId { get; set; }

        /// <summary>
        /// 试题名称
        /// </summary>
        public string questionName { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = false)]
    public class EvaluationSubjectResult:EvaluationResult
    {
        public string id { get; set; }

        public string examId { get; set; }

        public string examName { get; set; }

        public string subjectId { get; set; }

        public string subjectName { get; set; }

        public string paperId { get; set; }

        public string paperName { get; set; }

        public int questionCount { get; set; }

        /// <summary>
        /// One inner list of strings per entry; nothing here ties the outer count to questionCount.
        /// </summary>
        public List<List<string>> answers { get; set;} = new List<List<string>>();
    }

    [System.Reflection.Obfuscation(Exclude = false)]
    public class ExtendActivityResult : EvaluationResult
    {
         public string id { get; set; }

         public string activityId { get; set; }
         //镜头画面  | 自由题目  Lens Free
         public string type { get; set; }

         public string originalId { get; set; }

         public List<ActivityPaper> papers { get; set; } = new List<ActivityPaper>();
    }

    [System.Reflection.Obfuscation(Exclude = false)]
    public class EvaluationTeacher 
    {
    }

    /// <summary>
    /// A signed-in teacher: profile, the token strings received at login, the login time and the
    /// schools listed for the account.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false)]
    public class Teacher
    {
        public string id { get; set; }
        public string name { get; set; }
        public string picture { get; set; }
        public string x_auth_token { get; set; }
        public CaldezoImplicit implicit_token { get; set; }
        public long loginTime { get; set; }
        public List<ExamLibrary.Models.ExamSchool> schools { get; set; } = new List<ExamLibrary.Models.ExamSchool>();
    }

    /// <summary>
    /// Token set from an implicit-style login; expires_in is a string, so any expiry arithmetic has
    /// to parse it first.
    /// </summary>
    [System.Serializable]
    [System.Reflection.Obfuscation(Exclude = false)]
    public class CaldezoImplicit
    {
        public string id_token { get; set; }
        public string access_token { get; set; }
        public string expires_in { get; set; }
        public string token_type { get; set; }
    }
}
