/*
 * Flattens one subject result and the student result that owns it into a single queue item for
 * pushing to the center service. The two-argument constructor copies the subject's exam, paper,
 * answer and status fields and the student's identity and class fields. order, pushedCount and
 * loginToken keep their defaults (0, 0 and null) for the caller or the push service to set.
 */
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Models;

namespace IXRARIX.ExamServer.DI
{
    public class SubjectPushData : EvaluationSubjectResult
    {
        public SubjectPushData()
        {
        }

        public SubjectPushData(EvaluationSubjectResult subjectResult, EvaluationStudentResult studentResult)
        {
            // id and subjectResultId both receive the subject result's id.
            this.id = subjectResult.id;
            this.subjectResultId = subjectResult.id;
            this.examId = subjectResult.examId;
            this.examName = subjectResult.examName;
            this.subjectName = subjectResult.subjectName;
            this.paperName = subjectResult.paperName;
            this.evaluationId = subjectResult.evaluationId;
            this.subjectId = subjectResult.subjectId;
            this.paperId = subjectResult.paperId;
            this.answers = subjectResult.answers;
            this.pushed = subjectResult.pushed;
            this.answers = subjectResult.answers;
            this.questionCount = subjectResult.questionCount;
            this.costTime = subjectResult.costTime;
            this.evaluationId = subjectResult.evaluationId;
            this.submitTime = subjectResult.submitTime;
            this.finished = subjectResult.finished;

            this.studentName = studentResult.studentName;
            // The push service later uses this id to find the stored student result when it marks
            // the item pushed.
            this.studentResultId = studentResult.id;
            this.studentId = studentResult.studentId;
            this.schoolId = studentResult.schoolId;
            this.pid = studentResult.pid;
            this.classId = studentResult.classId;
            this.ownerId = studentResult.ownerId;
            this.scope = studentResult.scope;
            this.type = studentResult.type;
            this.className = studentResult.className;
        }

        public int order { get; set; }
        public string studentResultId { get; set; }
        public string subjectResultId { get; set; }
        public string studentId { get; set; }
        public string studentName { get; set; }
        public string schoolId { get; set; }
        public string pid { get; set; }
        public string classId { get; set; }
        public string className { get; set; }
        public string ownerId { get; set; }
        public string scope { get; set; }
        public string type { get; set; }
        /// <summary>
        /// Counts push attempts, successful or not. The push service stops re-queueing an item once
        /// this count reaches 3.
        /// </summary>
        public int pushedCount { get; set; }
        /// <summary>
        /// When this is null, the push uses the connection service's current login token instead.
        /// </summary>
        public string loginToken { get; set; }
    }
}
