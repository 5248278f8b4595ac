namespace IXRARIX.ExamLibrary.Models {
    /// <summary>
    /// One recording a student made for a music question, tracked from local file through upload
    /// and AI scoring; lowercase property names are the serialized field names, so renaming one
    /// changes the wire format.
    /// </summary>
    public class MusicAiRecord {

        /// <summary>
        /// 记录主键ID，uuid
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// The original file name of the recording; the local locations are held separately in
        /// recordUrl and savePath.
        /// </summary>
        public string fileName { get; set; }

        /// <summary>
        /// Identifies the music question this recording answers, alongside questionItemId for the
        /// individual item.
        /// </summary>
        public string musicQuestionId { get; set; }

        /// <summary>
        /// 阿里dashboardid
        /// </summary>
        public string thirdAnswerId { get; set; }

        /// <summary>
        /// 阿里学生名字
        /// </summary>
        public string thirdStudentName { get; set; }

        /// <summary>
        /// 阿里sdk schoolId
        /// </summary>
        public string thirdSchoolId { get; set; }

        /// <summary>
        /// 阿里sdk studentId
        /// </summary>
        public string thirdStudentId { get; set; }

        /// <summary>
        /// 学校id
        /// </summary>
        public string schoolUniCode { get; set; }

        /// <summary>
        /// 题号id
        /// </summary>
        public string questionItemId { get; set; }

        /// <summary>
        /// 二重唱题目的名字 1、2
        /// </summary>
        public int? status { get; set; }

        /// <summary>
        /// 学生名字
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 创建时间时间戳Long
        /// </summary>
        public long? createTime { get; set; }

        /// <summary>
        /// 录音文件本地地址
        /// </summary>
        public string recordUrl { get; set; }

        /// <summary>
        /// 录音文件oss的地址
        /// </summary>
        public string ossUrl { get; set; }

        /// <summary>
        /// 考试评测主表id
        /// </summary>
        public string evaluationId { get; set; }

        /// <summary>
        /// 评测任务id
        /// </summary>
        public string taskId { get; set; }

        /// <summary>
        /// 是否已经开始回传，0-未开始，1-进行中，2-已完成
        /// </summary>
        public int pushed { get; set; }

        /// <summary>
        /// 已推送次数
        /// </summary>
        public int pushedCount { get; set; }

        /// <summary>
        /// 文件本地存储路径
        /// </summary>
        public string savePath { get; set; }

        /// <summary>
        /// 创建录音的服务器id
        /// </summary>
        public string serverId { get; set; }
    }
}
