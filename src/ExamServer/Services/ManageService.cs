using IXRARIX.ExamServer.DI;
using IXRARIX.ExamServer.DI.SignalRHost;
using IXRARIX.ExamServer.Helpers;
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Models;
using LiteDB;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace IXRARIX.ExamServer.Services
{
    public class ManageService
    {
        /// <summary>
        /// 分配考生试卷
        /// </summary>
        /// <param name="evaluationClient"></param>
        /// <param name="setting"></param>
        /// <param name="_connectionService"></param>
        /// <param name="_liteDBFactory"></param>
        /// <param name="_logger"></param>
        /// <returns></returns>
        public static (List<EvaluationStudentPaper>, List<EvaluationMember>,List<EvaluationStudentResult> , int, string) AssignStudentPaper(EvaluationClient evaluationClient, EvaluationRoundSetting setting, CenterServiceConnectionService _connectionService, LiteDBFactory _liteDBFactory, ILogger _logger)
        {
            int status = 200;
            string msg = string.Empty;
            List<EvaluationStudentPaper> studentPaperList = new List<EvaluationStudentPaper>();
            List<EvaluationMember> memberList = new List<EvaluationMember>();
            List<EvaluationStudentResult> studentResultList =new List<EvaluationStudentResult>();
            var basePath = Path.Combine(_connectionService.workspacePath, "download", "package");
            var rootPath = Path.Combine(basePath, evaluationClient.id!);
            var dataPath = Path.Combine(rootPath, "data");
            var groupListPath = Path.Combine(dataPath, "groupList.json");
            if (File.Exists(groupListPath))
            {
                var data = File.ReadAllText(groupListPath).ToObject<JsonNode>();
                if(data!=null && data["groupList"] is not null)
                {
                    List<EvaluationGroupList>? groupList = data["groupList"]?.ToObject<List<EvaluationGroupList>>();
                    if (groupList != null)
                    {
                        var groupListCheck = setting.groupList.All(x => groupList.Any(y=>y.id==x.id));
                        if (groupListCheck)
                        {
                            foreach (var item in setting.groupList)
                            {
                                //add group member
                                var groupListItem = groupList.Find(x => x.id == item.id);
                                if (groupListItem != null)
                                {
                                    groupListItem.members.ForEach((x) =>
                                    {
                                        x.schoolId = _connectionService?.serverDevice?.school?.id;
                                        x.evaluationId = evaluationClient.id;
                                        x.classId = groupListItem.id;
                                        x.periodId = groupListItem.periodId;
                                        x.roundId = setting.id;
                                        x.className = groupListItem.name;
                                        x.year = groupListItem.year;
                                    });
                                    memberList.AddRange(groupListItem.members);
                                }
                            }

                            var masterDatabase = _liteDBFactory.GetLiteDatabase("Master");
                            try
                            {
                                masterDatabase.BeginTrans();
                                //update members to evaluation
                                masterDatabase.GetCollection<EvaluationMember>().DeleteAll();
                                masterDatabase.GetCollection<EvaluationMember>().Upsert(memberList);
                                //check student exams

                                foreach (var subject in evaluationClient.subjects)
                                {
                                    var studentPaperIds = memberList.Select(x => ShaHashHelper.GetSHA1(evaluationClient.id + subject.examId + subject.subjectId + x.id)).ToList();


                                    var existPapers = _liteDBFactory.GetLiteDatabase("Master").GetCollection<EvaluationStudentPaper>().Find(x => studentPaperIds.Contains(x.id)).ToList();

                                    List<EvaluationStudentPaper> addPapers = new List<EvaluationStudentPaper>();
                                    int index = 0;
                                    int papersCount = subject.papers.Count();
#if DEBUG
                                    //保证每次随机都能获得不同的考试试卷
                                    subject.papers = subject.papers.OrderBy(x => Guid.NewGuid().ToString()).ToList();
                                    memberList = memberList.OrderBy(x => Guid.NewGuid().ToString()).ToList();
#endif
                                    foreach (var member in memberList)
                                    {
                                        var paper = subject.papers[index];
                                        var studentPaperId = ShaHashHelper.GetSHA1(evaluationClient.id + subject.examId + subject.subjectId + member.id);
                                        var studentPaper = existPapers.Find(x => x.id.Equals(studentPaperId));
                                        if (studentPaper == null)
                                        {
                                            var newStudentPaper = new EvaluationStudentPaper()
                                            {
                                                studentId = member.id,
                                                studentName = member.name,
                                                classId = member.classId,
                                                className = member.className,
                                                evaluationId = evaluationClient.id,
                                                examId = subject.examId,
                                                examName = subject.examName,
                                                subjectId = subject.subjectId,
                                                subjectName = subject.subjectName,
                                                paperId = paper.paperId,
                                                paperName = paper.paperName,
                                                questionCount = paper.questionCount,
                                                id = studentPaperId,
                                            };
                                            addPapers.Add(newStudentPaper);
                                            index = (index + 1) % papersCount;
                                        }
                                    }
                                    if (addPapers.Count > 0)
                                    {
                                        _liteDBFactory.GetLiteDatabase("Master").GetCollection<EvaluationStudentPaper>().Upsert(addPapers);
                                        studentPaperList.AddRange(addPapers);
                                    }
                                    if (existPapers != null && existPapers.Count() > 0)
                                    {
                                        studentPaperList.AddRange(existPapers);
                                    }
                                }
                                //取本次时间作为成绩首次注册时间
                                long createTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                                //save student result
                                var studentResultCollection = _liteDBFactory.GetLiteDatabase("Master").GetCollection<EvaluationStudentResult>();
                                var existResults = studentResultCollection.Find(x => memberList.Select(a => a.id).ToList().Contains(x.studentId!) && !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationClient.id));
                                foreach (var member in memberList)
                                {
                                    var resultId = ShaHashHelper.GetSHA1(evaluationClient.id + _connectionService?.serverDevice?.school?.id + member.id);
                                    EvaluationStudentResult? result = null;
                                    var results = existResults?.Where(x => x.id.Equals(resultId) && !string.IsNullOrWhiteSpace(x.studentId) && x.studentId.Equals(member.id));
                                    if (results == null || results.Count() == 0)
                                    {
                                        result = new EvaluationStudentResult()
                                        {
                                            id = resultId,
                                            evaluationId = evaluationClient.id,
                                            schoolId = _connectionService?.serverDevice?.school?.id,
                                            studentId = member.id,
                                            studentName = member.name,
                                            classId = member.classId,
                                            className = member.className,
                                            ownerId = evaluationClient.ownerId,
                                            scope = evaluationClient.scope,
                                            type = evaluationClient.type,
                                            pid = evaluationClient.pid,
                                        };
                                        var studentPapers = studentPaperList.FindAll(x => !string.IsNullOrWhiteSpace(x.studentId) && x.studentId.Equals(member.id) && !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationClient.id) );
                                        if (CollectionHelper.IsNotEmpty(studentPapers))
                                        {
                                            foreach (var studentPaper in studentPapers!)
                                            {
                                                result.subjectResults.Add(new EvaluationSubjectResult()
                                                {
                                                    id = ShaHashHelper.GetSHA1(evaluationClient.id + studentPaper.examId + studentPaper.subjectId + member.id),
                                                    evaluationId = studentPaper.evaluationId,
                                                    examId = studentPaper.examId,
                                                    examName = studentPaper.examName,
                                                    subjectId = studentPaper.subjectId,
                                                    subjectName = studentPaper.subjectName,
                                                    paperId = studentPaper.paperId,
                                                    paperName = studentPaper.paperName,
                                                    questionCount = studentPaper.questionCount,
                                                    createTime = createTime,
                                                });
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //register update item
                                        result = results.First();
                                        result.studentName = member.name;
                                        result.classId = member.classId;
                                        result.className = member.className;
                                        var studentPapers = studentPaperList.FindAll(x => !string.IsNullOrWhiteSpace(x.studentId) && x.studentId.Equals(member.id) && !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationClient.id));
             
                                        if (CollectionHelper.IsNotEmpty(studentPapers))
                                        {
                                            foreach(var studentPaper in studentPapers!)
                                            {
                                                string subjectResultId = ShaHashHelper.GetSHA1(evaluationClient.id + studentPaper.examId + studentPaper.subjectId + member.id);
                                                var subjectResult = result.subjectResults.Where(x=>x.id.Equals(subjectResultId)).FirstOrDefault();
                                                if (subjectResult == null)
                                                {
                                                    subjectResult = new EvaluationSubjectResult()
                                                    {
                                                        id = ShaHashHelper.GetSHA1(evaluationClient.id + studentPaper.examId + studentPaper.subjectId + member.id),
                                                        evaluationId = studentPaper.evaluationId,
                                                        examId = studentPaper.examId,
                                                        examName = studentPaper.examName,
                                                        subjectId = studentPaper.subjectId,
                                                        subjectName = studentPaper.subjectName,
                                                        paperId = studentPaper.paperId,
                                                        paperName = studentPaper.paperName,
                                                        questionCount = studentPaper.questionCount,
                                                        createTime = createTime,
                                                    };
                                                    result.subjectResults.Add(subjectResult);
                                                }
                                            }

                                        }
                                    }
                                    if (result != null)
                                    {
                                        studentResultList.Add(result);
                                    }                                    
                                }
                                if (studentResultList.Count > 0)
                                {
                                    _liteDBFactory.GetLiteDatabase("Master").GetCollection<EvaluationStudentResult>().Upsert(studentResultList);
                                }

                                masterDatabase.Commit();
                            }
                            catch (Exception ex)
                            {
                                // If there is any error at any point, rollback all the changes
                                masterDatabase.Rollback();
                                _logger.LogError("Transaction failed: " + ex.Message);
                                throw; // rethrow the exception
                            }
                        }
                    }
                }
            }

            return (studentPaperList, memberList, studentResultList, status, msg);
        }



        public static async Task<(EvaluationClient? evaluationCloud, string code, string msg)> GetEvaluationFromCenter(string x_auth_token,Microsoft.Extensions.Configuration.IConfiguration _configuration,IHttpClientFactory _httpClientFactory,string shortCode,string evaluationId,string serverId)
        {
            EvaluationClient? evaluationCloud = null;
            string returnCode = string.Empty;
            string returnMsg = string.Empty;
            var host = _configuration.GetValue<string>("ExamServer:CenterUrl");
            var httpClient = _httpClientFactory.CreateClient();
            if (httpClient.DefaultRequestHeaders.Contains(Constant._X_Auth_AuthToken))
            {
                httpClient.DefaultRequestHeaders.Remove(Constant._X_Auth_AuthToken);
            }
            httpClient.DefaultRequestHeaders.Add(Constant._X_Auth_AuthToken, x_auth_token);
            try
            {
                //从数据中心查询是否有最新评测信息
                var findSyncInfoCenterData = await httpClient.PostAsJsonAsync(host+"/evaluation-sync/find-sync-info", new { shortCode = shortCode, evaluationId = evaluationId,serverId=serverId });
                if (findSyncInfoCenterData.IsSuccessStatusCode)
                {
                    var findSyncInfoCenterJsonStr = await findSyncInfoCenterData.Content.ReadAsStringAsync();
                    var findSyncInfoCenterJson = findSyncInfoCenterJsonStr.ToObject<JsonNode>();
                    if (findSyncInfoCenterJson != null)
                    {
                        returnCode = $"{findSyncInfoCenterJson["code"]}";
                        returnMsg = $"{findSyncInfoCenterJson["msg"]}";
                        if ($"{findSyncInfoCenterJson["code"]}".Equals("200"))
                        {
                            evaluationCloud = findSyncInfoCenterJson["evaluation"]?.ToObject<EvaluationClient>();
                        }
                    }
                    else
                    {
                        returnCode = "500";
                        returnMsg = "数据转换异常";
                    }

                }
                else
                {
                    returnCode = $"{findSyncInfoCenterData.StatusCode}";
                    returnMsg = "数据中心访问异常";
                }
            }
            catch (Exception ex)
            {
                returnCode = "500";
                returnMsg = "数据中心访问异常：" + ex.Message;
            }

            return (evaluationCloud, returnCode, returnMsg);
        }

        public static async Task<(List<string> successMsgs, List<string> errorMsgs)> CheckFile(EvaluationClient evaluationLocal, List<string> successMsgs, List<string> errorMsgs, IHubContext<SignalRExamServerHub> _signalRExamServerHub, IMemoryCache _memoryCache, ILogger _logger, string deviceId, string evaluationPath,string grant_type,int step=0)
        {
            int msg_status = Constant._Message_status_info;
            string? status_str = msg_status.Equals(Constant._Message_status_success) ? "成功" : "失败";
            if (!Directory.Exists(evaluationPath))
            {
                errorMsgs.Add("评测目录不存在：" + evaluationPath);

            }
            else
            {
                var evaluationDataPath = Path.Combine(evaluationPath, "data");
                var groupListJsonPath = Path.Combine(evaluationDataPath, "groupList.json");
                msg_status = Constant._Message_status_info;
                if (!File.Exists(groupListJsonPath))
                {
                    msg_status = Constant._Message_status_error;
                }
                else
                {
                    msg_status = Constant._Message_status_success;
                }
                await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, grant_type, new MessageContent()
                {
                    step = step,
                    dataId = evaluationLocal.id,
                    dataName = evaluationLocal.name,
                    messageType = Constant._Message_type_check,
                    status = msg_status,
                    content = "评测名单文件（groupList.json）",
                }, true);
                status_str = msg_status.Equals(Constant._Message_status_success) ? "成功" : "失败";
                if (msg_status.Equals(Constant._Message_status_success) || msg_status.Equals(Constant._Message_status_info))
                {
                    successMsgs.Add($"评测名单文件（groupList.json）,检测结果：{status_str}");
                }
                else
                {
                    errorMsgs.Add($"评测名单文件（groupList.json）,检测结果：{status_str}");
                }
                msg_status = Constant._Message_status_info;
                try
                {
                    var evaluationFilePath = Path.Combine(evaluationDataPath, "evaluation.json");
                    if (!File.Exists(evaluationFilePath))
                    {
                        msg_status = Constant._Message_status_error;
                    }
                    else
                    {
                        msg_status = Constant._Message_status_success;
                    }
                    await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, grant_type, new MessageContent()
                    {
                        step = step,
                        dataId = evaluationLocal.id,
                        dataName = evaluationLocal.name,
                        messageType = Constant._Message_type_check,
                        status = msg_status,
                        content = "评测数据文件（evaluation.json）",
                    }, true);
                    status_str = msg_status.Equals(Constant._Message_status_success) ? "成功" : "失败";
                    if (msg_status.Equals(Constant._Message_status_success) || msg_status.Equals(Constant._Message_status_info))
                    {
                        successMsgs.Add($"评测数据文件（evaluation.json）,检测结果：{status_str}");
                    }
                    else
                    {
                        errorMsgs.Add($"评测数据文件（evaluation.json）,检测结果：{status_str}");
                    }
                    if (File.Exists(evaluationFilePath))
                    {
                        var evaluationFileContent = (await File.ReadAllTextAsync(evaluationFilePath)).ToObject<JsonNode>();
                        if (evaluationFileContent == null)
                        {
                            msg_status = Constant._Message_status_error;
                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, grant_type, new MessageContent()
                            {
                                step = step,
                                dataId = evaluationLocal.id,
                                dataName = evaluationLocal.name,
                                messageType = Constant._Message_type_check,
                                status = msg_status,
                                content = "评测数据文件（evaluation.json）,文件读取失败！",
                            }, true);
                            errorMsgs.Add("评测数据文件（evaluation.json）,文件读取失败！");
                            return (successMsgs, errorMsgs);
                        }
                        var evaluationClient = evaluationFileContent["evaluationClient"]?.ToObject<EvaluationClient>();
                        if (evaluationClient is not null)
                        {
                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, grant_type, new MessageContent()
                            {
                                step = step,
                                dataId = evaluationLocal.id,
                                dataName = evaluationLocal.name,
                                messageType = Constant._Message_type_message,
                                status = msg_status,
                                content = "评测数据文件（evaluation.json），读取评测基本信息...",
                            }, true);
                            successMsgs.Add($"评测数据文件（evaluation.json），读取评测基本信息...");
                            if (!string.IsNullOrWhiteSpace(evaluationLocal.blobHash) && evaluationLocal.blobHash.Equals(evaluationClient.blobHash) && evaluationLocal.blobTime == evaluationClient.blobTime && evaluationLocal.blobCount == evaluationClient.blobCount && evaluationLocal.blobSize == evaluationClient.blobSize && evaluationLocal.dataTime == evaluationClient.dataTime && evaluationLocal.dataSize == evaluationClient.dataSize)
                            {
                                msg_status = Constant._Message_status_info;
                            }
                            else
                            {
                                msg_status = Constant._Message_status_error;
                            }
                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, grant_type, new MessageContent()
                            {
                                step = step,
                                dataId = evaluationLocal.id,
                                dataName = evaluationLocal.name,
                                messageType = Constant._Message_type_message,
                                status = msg_status,
                                content = "评测数据文件（evaluation.json），校验评测基本信息...",
                            }, true);
                            status_str = (msg_status.Equals(Constant._Message_status_success)||msg_status.Equals(Constant._Message_status_info)) ? "成功" : "失败";

                            if (msg_status.Equals(Constant._Message_status_success) || msg_status.Equals(Constant._Message_status_info))
                            {
                                successMsgs.Add($"评测数据文件（evaluation.json），校验评测基本信息,检测结果：{status_str}");
                            }
                            else
                            {
                                errorMsgs.Add($"评测数据文件（evaluation.json），校验评测基本信息,检测结果：{status_str}");
                            }
                            
                        }
                        else
                        {
                            msg_status = Constant._Message_status_error;
                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, grant_type, new MessageContent()
                            {
                                step = step,
                                dataId = evaluationLocal.id,
                                dataName = evaluationLocal.name,
                                messageType = Constant._Message_type_check,
                                status = msg_status,
                                content = "评测数据文件（evaluation.json）,读取评测基本信息失败！",
                            }, true);
                            errorMsgs.Add("评测数据文件（evaluation.json）,读取评测基本信息失败！");
                        }
                        var evaluationExams = evaluationFileContent["evaluationExams"]?.ToObject<List<EvaluationExam>>();
                        if (CollectionHelper.IsEmpty(evaluationExams))
                        {
                            msg_status = Constant._Message_status_error;
                            status_str = (msg_status.Equals(Constant._Message_status_success) || msg_status.Equals(Constant._Message_status_info)) ? "成功" : "失败";
                            errorMsgs.Add($"评测数据文件（evaluation.json），读取评测试卷信息失败");
                            return (successMsgs, errorMsgs);
                        }
                        msg_status = Constant._Message_status_info;
                        await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, grant_type, new MessageContent()
                        {
                            step = step,
                            dataId = evaluationLocal.id,
                            dataName = evaluationLocal.name,
                            messageType = Constant._Message_type_message,
                            status = msg_status,
                            content = "评测数据文件（evaluation.json），读取评测试卷信息...",
                        }, true);
                        successMsgs.Add($"评测数据文件（evaluation.json），读取评测试卷信息...");
                        string pattern = @"paper/[^/]+/([^/]+/[^/]+\.[^/]+)";


                        foreach (var evaluationExam in evaluationExams)
                        {

                            msg_status = Constant._Message_status_info;
                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, grant_type, new MessageContent()
                            {
                                step = step,
                                dataId = evaluationLocal.id,
                                dataName = evaluationLocal.name,
                                messageType = Constant._Message_type_message,
                                status = msg_status,
                                content = $"校验评测科目试卷：" + evaluationExam.subjectName + "-" + evaluationExam.examName,
                            }, true);
                            successMsgs.Add("校验评测科目试卷：" + evaluationExam.subjectName + "-" + evaluationExam.examName);
                            var papersPath = Path.Combine(evaluationPath, "papers");
                            var papers_files = FileHelper.ListAllFiles(papersPath);
                            int paperIndex = 0;
                            foreach (var paper in evaluationExam.papers)
                            {
                                paperIndex++;
                                var subSendMessages = new List<MessageContent>();
                                int subError = 0;
                                foreach (var paperFile in paper.blobs)
                                {
                                    msg_status = Constant._Message_status_info;
                                    if (!string.IsNullOrWhiteSpace(paperFile.path))
                                    {
                                        Match match = Regex.Match(paperFile.path, pattern);
                                        if (match.Success)
                                        {
                                            string result = match.Groups[1].Value.Replace('/', Path.DirectorySeparatorChar);
                                            var extension=Path.GetExtension(result);
                                            //Evaluation线上存在.WMV扩展名大小写，本地生成又会自动区分大写和小写，可能会文件重名覆盖，前端将大写的文件改为_1
                                            if (extension.Equals(extension.ToUpper()))
                                            {
                                                string filenameWithoutExtension = Path.GetFileNameWithoutExtension(result);
                                                result = filenameWithoutExtension + "_1"+extension;
                                            }
                                            var paper_file = papers_files.Find(x => x.Contains(result));
                                            if (paper_file != null)
                                            {
                                                msg_status =  Constant._Message_status_success;
                                            }
                                            else
                                            {
                                                msg_status = Constant._Message_status_error;
                                                subError++;
                                                errorMsgs.Add($"试卷名称：[{paperIndex}]{evaluationExam.examName}-{evaluationExam.subjectName}-{paper.paperName},未匹配到本地文件：" + paperFile.path);
                                            }
                                        }
                                        else
                                        {
                                            msg_status = Constant._Message_status_error;
                                            subError++;
                                            errorMsgs.Add($"试卷名称：[{paperIndex}]{evaluationExam.examName}-{evaluationExam.subjectName}-{paper.paperName},未提取到正则匹配的文件：" + paperFile.path);
                                        }

                                    }
                                    else
                                    {
                                        msg_status = Constant._Message_status_error;
                                        subError++;
                                        errorMsgs.Add($"试卷名称：[{paperIndex}]{evaluationExam.examName}-{evaluationExam.subjectName}-{paper.paperName},文件路径为空：" + paperFile.ToJsonString());
                                    }
                                    subSendMessages.Add(new MessageContent()
                                    {
                                        dataId = evaluationLocal.id,
                                        dataName = evaluationLocal.name,
                                        messageType = Constant._Message_type_check,
                                        status = msg_status,
                                        content = "试卷文件信息：" + paper.paperName,
                                    });

                                }
                                //进度信息到前端
                                
                                int paperStatusMessage = Constant._Message_status_info;
                                if (subError > 0)
                                {
                                    paperStatusMessage = Constant._Message_status_error;
                                    errorMsgs.Add($"试卷名称：[{paperIndex}]{evaluationExam.examName}-{evaluationExam.subjectName}-{paper.paperName},文件数量：{paper.blobs.Count()}，检测成功数量:{subSendMessages.Count(x => x.status == Constant._Message_status_success)}，检测异常数量{subSendMessages.Count(x => x.status == Constant._Message_status_error)}");
                                }
                                else
                                {
                                    paperStatusMessage = Constant._Message_status_success;
                                    successMsgs.Add($"试卷名称：[{paperIndex}]{evaluationExam.examName}-{evaluationExam.subjectName}-{paper.paperName},文件数量：{paper.blobs.Count()}，检测成功数量:{subSendMessages.Count(x => x.status == Constant._Message_status_success)}，检测异常数量{subSendMessages.Count(x => x.status == Constant._Message_status_error)}");
                                }
                                await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, grant_type, new MessageContent()
                                {
                                    step = step,
                                    dataId = evaluationLocal.id,
                                    dataName = evaluationLocal.name,
                                    messageType = Constant._Message_type_message,
                                    status = paperStatusMessage,
                                    content = $"试卷名称：[{paperIndex}]{evaluationExam.examName}-{evaluationExam.subjectName}-{paper.paperName},文件数量：{paper.blobs.Count()}，检测成功数量:{subSendMessages.Count(x => x.status == Constant._Message_status_success)}，检测异常数量{subSendMessages.Count(x => x.status == Constant._Message_status_error)}",
                                    contents = subSendMessages,
                                }, true);

                            }
                        }



                    }
                }
                catch (Exception ex)
                {
                    errorMsgs.Add("校验评测试卷文件信息异常：" + ex.Message);
                    _logger.LogData(new { code = 500, msg = ex.Message, data = new { ex.StackTrace } },evaluationLocal.id);
                }
        }
            return (successMsgs, errorMsgs);
        }
        public class EvaluationCheckDataResult
        {
            public int zip { get; set; }
            public int data { get; set; }
            public int blob { get; set; }
            public int groupList { get; set; }
            public int status { get; set; }
            public long dataSize { get; set; }
            public long blobSize { get; set; }
            public long studentCount { get; set; }
            public List<string> successMsgs { get; set;}= new List<string>();
            public List<string> errorMsgs { get; set; } = new List<string>();
        }
        public static (EvaluationCheckDataResult,EvaluationClient) CheckData(EvaluationClient evaluationLocal,EvaluationClient? evaluationCloud, List<string> successMsgs, List<string> errorMsgs, LiteDBFactory _liteDBFactory,string centerCode, CenterServiceConnectionService _connectionService)
        {
            int grant_type_data = 0;
            int grant_type_blob = 0;
            int grant_type_groupList = 0;
            int grant_type_status = 0;
            long dataSize = 0,
            blobSize = 0, studentCount = 0;

            if (evaluationLocal == null && evaluationCloud == null)
            {
                grant_type_status = 1;
                errorMsgs.Add($"本地和数据中心均没查询到评测！");

            }
            else if (evaluationLocal != null && evaluationCloud != null)
            {
                successMsgs.Add("检测到本地和数据中心均有数据！");
                grant_type_status = 2;
                //校验本地和云端的数据是否一致
                if (!string.IsNullOrWhiteSpace(evaluationLocal.blobHash) && !evaluationLocal.blobHash.Equals(evaluationCloud.blobHash) || (evaluationLocal.blobTime < evaluationCloud.blobTime || evaluationLocal.blobCount != evaluationCloud.blobCount || evaluationLocal.blobSize != evaluationCloud.blobSize))
                {
                    grant_type_blob = 1;
                    blobSize = evaluationCloud.blobSize;
                    errorMsgs.Add($"文件包校验失败，需要更新文件包！");

                }
                if (evaluationLocal.dataTime < evaluationCloud.dataTime || evaluationLocal.dataSize != evaluationCloud.dataSize || evaluationLocal.paperCount != evaluationCloud.paperCount || !(evaluationLocal.dataHash ?? "").Equals(evaluationCloud.dataHash))
                {
                    grant_type_data = 1;
                    errorMsgs.Add($"数据包校验失败，需要更新数据包！");

                    dataSize = evaluationCloud.dataSize;
                }
                if (evaluationLocal.studentCount != evaluationCloud.studentCount || !(evaluationLocal.grouplistHash ?? "").Equals(evaluationCloud.grouplistHash))
                {
                    grant_type_groupList = 1;
                    studentCount = evaluationCloud.studentCount;
                    errorMsgs.Add($"名单信息校验失败，需要更新名单信息！");

                }
            }
            else if (evaluationLocal != null && evaluationCloud == null)
            {
                if (_connectionService.centerIsConnected)
                {
                    //判断返回状态。如果是被云端删除，+本地status状态进行变更。1:更新，-1:删除
                    if (centerCode.Equals("2"))
                    {
                        grant_type_status = 5;
                        successMsgs.Add($"云端数据已删除，本地评测已失效");
                        evaluationLocal.status = -1;
                        _liteDBFactory.GetLiteDatabase("Master")
                     .GetCollection<EvaluationClient>().Upsert(evaluationLocal);
                    }
                }
                else
                {
                    grant_type_status = 3;
                    successMsgs.Add($"数据中心未连接，使用本地数据进行作答！");
                }

            }
            else if (evaluationLocal == null && evaluationCloud != null)
            {
                evaluationLocal = evaluationCloud;
                grant_type_data = 1;
                grant_type_blob = 1;
                grant_type_groupList = 1;
                blobSize = evaluationCloud.blobSize;
                dataSize = evaluationCloud.dataSize;
                studentCount = evaluationCloud.studentCount;
                grant_type_status = 4;
                _liteDBFactory.GetLiteDatabase("Master")
                     .GetCollection<EvaluationClient>().Upsert(evaluationLocal);
                errorMsgs.Add($"获取到最新的评测数据，需要下载数据包，文件包，名单信息！");

            }
            ManageService.EvaluationCheckDataResult evaluationCheckDataResult = new ManageService.EvaluationCheckDataResult()
            {
                data = grant_type_data,
                blob = grant_type_blob,
                groupList = grant_type_groupList,
                status = grant_type_status,
                dataSize = dataSize,
                blobSize = blobSize,
                studentCount = studentCount,
                zip = 0,
                successMsgs = successMsgs,
                errorMsgs = errorMsgs,
            };


            return (evaluationCheckDataResult, evaluationLocal);
        }

        public class EvaluationCheckFileResult
        {
            public int checkTotal { get; set; }
            public int checkSuccess { get; set; }
            public int checkError { get; set; }
            public List<string> successMsgs { get; set; } = new List<string>();
            public List<string> errorMsgs { get; set; } = new List<string>();

        }
    }
}
