/*
 * Handles the manage endpoints for evaluations kept in the "Master" LiteDB database: counting and
 * queuing finished answers for upload, deleting an evaluation's files and rows, downloading its
 * package from the center, checking package files and setting up exam rounds. Most actions first
 * match an EvaluationClient by id with shortCode and/or openCode, and each one answers 200 OK with
 * its own code and msg in the body. Finished results become push records that are compared by id
 * with stored ones, and new ones are upserted so later calls see them. DownloadPackage fills
 * workspacePath/download/package/{id}, which the open, check and clean endpoints read or remove.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using IXRARIX.ExamLibrary;
using IXRARIX.ExamLibrary.Models;
using IXRARIX.ExamServer.DI;
using IXRARIX.ExamServer.DI.SignalRHost;
using IXRARIX.ExamServer.Filters;
using IXRARIX.ExamServer.Models;
using LiteDB;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using SkiaSharp;
using SkiaSharp.QrCode;
using IXRARIX.ExamServer.Helpers;
using IXRARIX.ExamServer.Services;
using Constant = IXRARIX.ExamServer.Helper.Constant;

namespace IXRARIX.ExamServer.Controllers;

[ApiController]
[Route("manage")]
public class ManageController : BaseController
{
    /// <summary>
    /// Read in DownloadPackage for the ExamServer:CenterUrl key that the read-grant request goes
    /// to, and passed to ManageService when an evaluation is looked up at the center.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Source of the HttpClient instances for center and blob storage calls; each call site creates
    /// its own client, so the timeout and default headers set on one do not affect another request
    /// made here.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Passed with the logger to every SendMessage call and to the ManageService helpers; this
    /// controller does not read or write the cache itself.
    /// </summary>
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<ManageController> _logger;
    /// <summary>
    /// Opens databases by name; every endpoint here uses "Master", fetching it again for each query
    /// rather than keeping a reference.
    /// </summary>
    private readonly LiteDBFactory _liteDBFactory;

    /// <summary>
    /// Supplies the workspace root for package, upload and answer folders, whether the center is
    /// connected, the center URL, and the server device whose school and device ids are sent with
    /// center requests.
    /// </summary>
    private readonly CenterServiceConnectionService _connectionService;
    /// <summary>
    /// Progress messages for downloads and file checks go through the SendMessage extension on this
    /// hub context to the one device named by deviceId in the request body.
    /// </summary>
    private readonly IHubContext<SignalRExamServerHub> _signalRExamServerHub;
    /// <summary>
    /// ManualPush hands SubjectPushData records here; the endpoint awaits only TryAddAsync, not any
    /// upload.
    /// </summary>
    private readonly DataQueue _dataQueue;
    /// <summary>
    /// ManualPush hands MusicAiRecord entries that still wait for upload to this queue.
    /// </summary>
    private readonly MusicQueue _musicQueue;
    /// <summary>
    /// ManualPush hands ActivityPushData records here, numbered by the same running counter as the
    /// subject records.
    /// </summary>
    private readonly ActivityQueue _activityQueue;
    private readonly int DelayMicro = 10;
    private readonly int DelayMacro = 100;

    /// <summary>
    /// The constructor only stores the injected services; no database, disk or network work happens
    /// until an endpoint runs.
    /// </summary>
    public ManageController(LiteDBFactory liteDBFactory,
        ILogger<ManageController> logger,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        IMemoryCache memoryCache,
        CenterServiceConnectionService connectionService,
        IHubContext<SignalRExamServerHub> signalRExamServerHub,
        DataQueue dataQueue,
        MusicQueue musicQueue,
        ActivityQueue activityQueue
    )
    {
        _logger = logger;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _memoryCache = memoryCache;
        _liteDBFactory = liteDBFactory;

        _connectionService = connectionService;
        _signalRExamServerHub = signalRExamServerHub;
        _dataQueue = dataQueue;
        _musicQueue = musicQueue;
        _activityQueue = activityQueue;
    }

    /// <summary>
    /// Returns every push record of an evaluation with finished and unfinished counts and a list of
    /// finished music AI results. Stored SubjectPushData rows are taken as they are; finished
    /// subject results that have no stored row yet are converted, stamped with the caller's login
    /// token and saved, so a second call returns the same rows without adding duplicates. Only id
    /// and openCode are matched; a mismatch yields zero counts and empty lists rather than an error
    /// code.
    /// </summary>
    [HttpPost("export-evaluation-result")]
    [AuthToken(scopes: new[] { "admin", "teacher", "visitor" })]
    public IActionResult ExportEvaluationResult(JsonNode json)
    {
        // Interpolating a missing key turns null into an empty string, so absent fields become ""
        // and the lookups below simply find nothing instead of throwing.
        string evaluationId = $"{json["evaluationId"]}";
        string shortCode = $"{json["shortCode"]}";
        string openCode = $"{json["openCode"]}";

        // This token is written only onto push records created in this call; rows already stored
        // keep whatever loginToken they had.
        string loginToken = HttpContext.GetXAuth("AuthToken");

        // Acts as a gate: the queries below filter by evaluationId alone, but they run only when
        // an evaluation with this id and this openCode exists.
        var evaluationLocal = _liteDBFactory.GetLiteDatabase("Master")
            .GetCollection<EvaluationClient>().FindOne(x => x.id.Equals(evaluationId) && x.openCode.Equals(openCode));

        int finishedCount = 0;
        int unfinishedCount = 0;

        // Holds stored plus newly built records and is what the response returns; the list after
        // it holds only the new ones, so the upsert writes nothing already in the database.
        List<SubjectPushData> subjectPushDataList = new List<SubjectPushData>();
        List<SubjectPushData> newSubjectPushDataList = new List<SubjectPushData>();
        List<object> completedAIList = new List<object>();

        if (evaluationLocal != null)
        {
            // The IsNullOrWhiteSpace test keeps rows with no evaluationId out of the match before
            // Equals is called on that field; many evaluationId filters in this file use the same
            // guard.
            var subjectPushData =_liteDBFactory.GetLiteDatabase("Master").GetCollection<SubjectPushData>()
                    .Find(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId))
                    .ToList();
            if (CollectionHelper.IsNotEmpty(subjectPushData))
            {
                subjectPushDataList.AddRange(subjectPushData);
            }
            var evaluationStudentResults = _liteDBFactory.GetLiteDatabase("Master")
                .GetCollection<EvaluationStudentResult>()
                .Find(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId));

            if (CollectionHelper.IsNotEmpty(evaluationStudentResults))
            {
                // Each student result holds one entry per subject; finished entries become push
                // records and every other entry adds one to the unfinished count.
                foreach (var studentResult in evaluationStudentResults)
                {
                    foreach (var result in studentResult.subjectResults)
                    {
                        if (result.finished == 1)
                        {
                            var subjectPush = new SubjectPushData(result,
                                studentResult);
                            subjectPush.loginToken = loginToken;
                            // Duplicates are detected only against rows that were already stored,
                            // by id; when a row exists, the stored copy with its current push
                            // state is kept and the freshly built one is dropped.
                            if (!subjectPushData.Exists(x=>x.id.Equals(subjectPush.id)))
                            {
                                subjectPushDataList.Add(subjectPush);
                                newSubjectPushDataList.Add(subjectPush);
                            }

                        }
                        else
                        {
                            unfinishedCount++;
                        }
                    }

                    // Finished music AI results are flattened into anonymous objects for the
                    // response only; nothing about them is written back.
                    if (studentResult.musicAIResult != null)
                    {
                        if (studentResult.musicAIResult.finished == 1)
                        {
                            completedAIList.Add(new
                            {
                                id = studentResult.id,
                                evaluationId = studentResult.evaluationId,
                                studentName = studentResult.studentName,
                                studentId = studentResult.studentId,
                                schoolId = studentResult.schoolId,
                                pid = studentResult.pid,
                                classId = studentResult.classId,
                                ownerId = studentResult.ownerId,
                                scope = studentResult.scope,
                                type = studentResult.type,
                                className = studentResult.className,
                                finished = studentResult.musicAIResult.finished,
                                pushed = studentResult.musicAIResult.pushed,
                                taskId = studentResult.musicAIResult.taskId,
                                questionId = studentResult.musicAIResult.questionId,
                                questionName = studentResult.musicAIResult.questionName,
                                costTime = studentResult.musicAIResult.costTime,
                                submitTime = studentResult.musicAIResult.submitTime
                            });
                        }
                    }
                }
            }

            // Saving the new rows here means later calls to this endpoint, to UnpushCount and to
            // ManualPush find them among the stored records.
            if (CollectionHelper.IsNotEmpty(newSubjectPushDataList))
            {
                _liteDBFactory.GetLiteDatabase("Master").GetCollection<SubjectPushData>()
                    .Upsert(newSubjectPushDataList);
            }
        }

        // A record counts as finished only if finished is 1 and it has at least one answer.
        // Example: 5 records where 4 qualify and one finished record has no answers, with 2
        // unfinished subject results seen in the loop, gives finished 4 and unfinished 2 + (5 - 4)
        // = 3.
        finishedCount = subjectPushDataList.Count(x => x.finished == 1 && CollectionHelper.IsNotEmpty(x.answers));
        // += keeps the unfinished subject results counted in the loop and adds each record in the
        // list that did not qualify as finished.
        unfinishedCount += subjectPushDataList.Count() - finishedCount;
        return Ok(new
        {
            finished = finishedCount,
            unfinished = unfinishedCount,
            dataList = subjectPushDataList,
            completedAIList = completedAIList
        });
    }
    /// <summary>
    /// Counts subject push records and music AI records that still wait for upload. It rebuilds the
    /// same merged list as ExportEvaluationResult but saves nothing, stamps no token and does no
    /// evaluation lookup, so any evaluationId is accepted and an unknown one gives zero for both
    /// counts.
    /// </summary>
    [HttpPost("unpush-count")]
    [AuthToken(new[] { "admin", "teacher", "visitor" })]
    public IActionResult UnpushCount(JsonNode json)
    {
        string evaluationId = $"{json["evaluationId"]}";

        List<SubjectPushData> subjectPushDataList = new List<SubjectPushData>();

        var subjectPushData = _liteDBFactory.GetLiteDatabase("Master").GetCollection<SubjectPushData>()
            .Find(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId))
            .ToList();
        if (CollectionHelper.IsNotEmpty(subjectPushData))
        {
            subjectPushDataList.AddRange(subjectPushData);
        }

        var evaluationStudentResults = _liteDBFactory.GetLiteDatabase("Master")
            .GetCollection<EvaluationStudentResult>()
            .Find(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId));

        if (CollectionHelper.IsNotEmpty(evaluationStudentResults))
        {
            foreach (var studentResult in evaluationStudentResults)
            {
                foreach (var result in studentResult.subjectResults)
                {
                    if (result.finished == 1)
                    {
                        var subjectPush = new SubjectPushData(result,
                            studentResult);
                        // Same id check as in the export: only results without a stored row are
                        // added, so a subject result and its stored row are not counted twice.
                        if (!subjectPushData.Exists(x=>x.id.Equals(subjectPush.id)))
                        {
                            subjectPushDataList.Add(subjectPush);
                        }
                    }
                }
            }
        }
        
        // A subject record waits when it is finished and its pushed value is at most 1; music
        // records follow a different rule below.
        var subjectUnpush = subjectPushDataList.FindAll(x => x.pushed <= 1 && x.finished == 1)
            .Count();
        var aiList = _liteDBFactory.GetLiteDatabase("Master")
            .GetCollection<MusicAiRecord>().Find(x=>x.evaluationId.Equals(evaluationId));
        var musicUnpush = 0;
        if (CollectionHelper.IsNotEmpty(aiList))
        {
            // Every music record whose pushed value differs from 2 counts as waiting, including
            // any value above 2.
            musicUnpush = aiList.Where(x => x.pushed != 2).Count();
        }
        return Ok(new
        {
            unpushCount = subjectUnpush,
            unpushMusic = musicUnpush,
            code = 200
        });
    }
        
    /// <summary>
    /// Queues an evaluation's finished results for upload: stored subject records, then subject
    /// results with no stored record, then the same two passes for activity results, then music AI
    /// records. groupId and studentId narrow each pass to one class or one student. Each queued
    /// subject or activity record gets order from one running counter, and the number queued across
    /// all three queues is returned in data. The subject and activity passes need id and openCode
    /// to match; the music pass runs even when they do not.
    /// </summary>
    [HttpPost("manual-push")]
    [AuthToken(new[] { "admin", "teacher", "visitor" })]
    public async Task<IActionResult> ManualPush(JsonNode json)
    {
        
        string evaluationId = $"{json["evaluationId"]}";
        string openCode = $"{json["openCode"]}";
        string deviceId = $"{json["deviceId"]}";
        // Only the exact string "1" forces a push; any other value, a missing key included, keeps
        // the waiting-only rule.
        string force = $"{json["force"]}";
        string groupId = $"{json["groupId"]}";
        var studentId = $"{json["studentId"]}";
        
        var evaluationLocal = _liteDBFactory.GetLiteDatabase("Master")
            .GetCollection<EvaluationClient>().FindOne(x => x.id.Equals(evaluationId) && x.openCode.Equals(openCode));
        var count = 0;
        var loginToken = HttpContext.GetXAuth("AuthToken");
        if (evaluationLocal != null)
        {
            // studentResults stays an IEnumerable, so the Where filters below are chained onto it,
            // and it is iterated once for subjects and again for activities.
            var studentResults = _liteDBFactory.GetLiteDatabase("Master")
                .GetCollection<EvaluationStudentResult>()
                .Find(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId));
            if (!string.IsNullOrWhiteSpace(groupId))
            {
                // A class is selected through EvaluationMember rows whose classId equals groupId;
                // their ids are compared with studentId on the results, so member ids serve as
                // student ids here. The same lookup is repeated for stored push records, activity
                // records and music records.
                var groupMembers = _liteDBFactory.GetLiteDatabase("Master")
                    .GetCollection<EvaluationMember>()
                    .Find(x => x.evaluationId.Equals(evaluationId) && x.classId.Equals(groupId))
                    .Select(x => x.id).ToList();
                studentResults = studentResults.Where(x => groupMembers.Contains(x.studentId));
            }

            if (!string.IsNullOrWhiteSpace(studentId))
            {
                studentResults = studentResults.Where(x => x.studentId.Equals(studentId));
            }

            // Stored push records get the same group and student filters as the student results,
            // so the duplicate check further down compares like with like.
            var subjectPushDataList = _liteDBFactory.GetLiteDatabase("Master")
                .GetCollection<SubjectPushData>()
                .Find(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId))
                .ToList();
            if (!string.IsNullOrWhiteSpace(groupId))
            {
                var groupMembers = _liteDBFactory.GetLiteDatabase("Master")
                    .GetCollection<EvaluationMember>()
                    .Find(x => x.evaluationId.Equals(evaluationId) && x.classId.Equals(groupId))
                    .Select(x => x.id).ToList();
                subjectPushDataList = subjectPushDataList.Where(x => groupMembers.Contains(x.studentId)).ToList();
            }

            if (!string.IsNullOrWhiteSpace(studentId))
            {
                subjectPushDataList = subjectPushDataList.Where(x => x.studentId.Equals(studentId)).ToList();
            }

            if (CollectionHelper.IsNotEmpty(subjectPushDataList))
            {
                foreach (var subjectPushData in subjectPushDataList)
                {
                    // && binds tighter than ||, so with force set to "1" every record is queued
                    // whatever its pushed and finished values; otherwise only finished records
                    // with pushed at most 1 are queued.
                    if (subjectPushData.pushed <= 1 && subjectPushData.finished == 1 || force.Equals("1"))
                    {
                        // order takes the counter before it grows, so the first queued record gets
                        // 0, the next 1, and so on through subjects and then activities.
                        subjectPushData.order = count;
                        subjectPushData.loginToken = loginToken;
                        count++;
                        await _dataQueue.TryAddAsync(subjectPushData);
                    }
                }
            }

            if (CollectionHelper.IsNotEmpty(studentResults))
            {
                List<SubjectPushData> addSubjectPushDataList = new List<SubjectPushData>();
                foreach (var result in studentResults)
                {
                    foreach (var resultSubjectResult in result.subjectResults)
                    {
                        if (resultSubjectResult.finished == 1)
                        {
                            var subjectPushData = new SubjectPushData(resultSubjectResult,
                                result);
                            // order is set before the queue test, so a new record that is not
                            // queued is still saved carrying the current counter value.
                            subjectPushData.order = count;
                            subjectPushData.loginToken = loginToken;
                            // Checked against the filtered stored list; a result whose record
                            // already exists was handled by the pass above.
                            if (!subjectPushDataList.Exists(x=>x.id.Equals(subjectPushData.id)))
                            {
                                // Every new record is saved below, queued or not, so the next call
                                // finds it as stored.
                                addSubjectPushDataList.Add(subjectPushData);
                                if (subjectPushData.pushed <= 1 && subjectPushData.finished == 1 || force.Equals("1"))
                                {
                                    count++;
                                    // pushed is set to 1 before the record is saved, so the stored
                                    // copy shows it was handed to the queue; since 1 still passes
                                    // pushed <= 1, a later call queues it again unless its stored
                                    // pushed value has been raised above 1.
                                    subjectPushData.pushed = 1;
                                    await _dataQueue.TryAddAsync(subjectPushData);
                                }
                            }
                        }
                    }
                }

                if (CollectionHelper.IsNotEmpty(addSubjectPushDataList))
                {
                    _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<SubjectPushData>().Upsert(addSubjectPushDataList);
                }
            }
            // Activity results go through the same two passes as subjects, using ActivityPushData
            // rows and the activity queue; count carries on from the subject passes, so orders do
            // not restart.
            var activityPushDataList = _liteDBFactory.GetLiteDatabase("Master")
                .GetCollection<ActivityPushData>()
                .Find(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId))
                .ToList();
            if (!string.IsNullOrWhiteSpace(groupId))
            {
                var groupMembers = _liteDBFactory.GetLiteDatabase("Master")
                    .GetCollection<EvaluationMember>()
                    .Find(x => x.evaluationId.Equals(evaluationId) && x.classId.Equals(groupId))
                    .Select(x => x.id).ToList();
                activityPushDataList = activityPushDataList.Where(x => groupMembers.Contains(x.studentId)).ToList();
            }

            if (!string.IsNullOrWhiteSpace(studentId))
            {
                activityPushDataList = activityPushDataList.Where(x => x.studentId.Equals(studentId)).ToList();
            }
            if (CollectionHelper.IsNotEmpty(activityPushDataList))
            {
                foreach (var activityPushData in activityPushDataList)
                {
                    if (activityPushData.pushed <= 1 && activityPushData.finished == 1 || force.Equals("1"))
                    {
                        activityPushData.order = count;
                        activityPushData.loginToken = loginToken;
                        count++;
                        await _activityQueue.TryAddAsync(activityPushData);
                    }
                }
            }

            if (CollectionHelper.IsNotEmpty(studentResults))
            {
                List<ActivityPushData> addActivityPushDataList = new List<ActivityPushData>();
                foreach (var result in studentResults)
                {
                    // Students with no activity results are skipped here.
                    if (CollectionHelper.IsNotEmpty(result.activityResults))
                    {
                        foreach (var activityResult in result.activityResults)
                        {
                            if (activityResult.finished == 1)
                            {
                                var activityPushData = new ActivityPushData(activityResult,
                                    result);
                                activityPushData.order = count;
                                activityPushData.loginToken = loginToken;
                                if (!activityPushDataList.Exists(x => x.id.Equals(activityPushData.id)))
                                {
                                    addActivityPushDataList.Add(activityPushData);
                                    if (activityPushData.pushed <= 1 && activityPushData.finished == 1 ||
                                        force.Equals("1"))
                                    {
                                        count++;
                                        activityPushData.pushed = 1;
                                        await _activityQueue.TryAddAsync(activityPushData);
                                    }
                                }
                            }
                        }
                    }
                }

                if (CollectionHelper.IsNotEmpty(addActivityPushDataList))
                {
                    _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<ActivityPushData>().Upsert(addActivityPushDataList);
                }
            }
        }
        
        // This block sits outside the evaluation check and filters by evaluationId alone, so music
        // records are queued even when the id and openCode lookup found nothing.
        var ais = _liteDBFactory.GetLiteDatabase("Master")
            .GetCollection<MusicAiRecord>().Find(x=>x.evaluationId.Equals(evaluationId));
        if (!string.IsNullOrWhiteSpace(groupId))
        {
            var groupMembers = _liteDBFactory.GetLiteDatabase("Master")
                .GetCollection<EvaluationMember>()
                .Find(x => x.evaluationId.Equals(evaluationId) && x.classId.Equals(groupId))
                .Select(x => x.id).ToList();
            // Music records are matched to a class and a student through thirdStudentId rather
            // than studentId.
            ais = ais.Where(x=>groupMembers.Contains(x.thirdStudentId));
        }
        if (!string.IsNullOrWhiteSpace(studentId))
        {
            ais = ais.Where(x=>x.thirdStudentId.Equals(studentId));
        }
        foreach (var ai in ais)
        {
            // Music records use pushed != 2 as the waiting rule, so values such as 1 or 3 still
            // queue them; force "1" queues all of them.
            if (ai.pushed != 2 || force.Equals("1"))
            {
                await _musicQueue.TryAddAsync(ai);
                // Music records get no order value, but each still adds to the total. Example: 3
                // stored subject records, 2 new subject records, 1 activity record and 1 music
                // record queued give data 7.
                count++;
            }
        }

        return Ok(new
        {
            code = 200,
            msg = "推送成功！",
            data = count
        });
    }
    
    /// <summary>
    /// Removes one evaluation from this server: its downloaded package folder, its MusicAICache
    /// rows and its EvaluationClient row. shortCode, evaluationId and openCode must all match. It
    /// does not look at status and leaves members, student results, round settings and push records
    /// in place.
    /// </summary>
    [HttpPost("clean-cache")]
    [AuthToken(new[] { "admin", "teacher" })]
    public IActionResult CleanCache(JsonNode json)
    {
        string evaluationId = $"{json["evaluationId"]}";
        string shortCode = $"{json["shortCode"]}";
        string openCode = $"{json["openCode"]}";

        EvaluationClient evaluationClient = null;
        evaluationClient = _liteDBFactory.GetLiteDatabase("Master")
            .GetCollection<EvaluationClient>().FindOne(x => x.shortCode.Equals(shortCode) && x.id.Equals(evaluationId) && x.openCode.Equals(openCode));
        // del adds 1 for a removed folder, the number of cache rows deleted, and 1 for the
        // evaluation row. Example: folder present and 3 cache rows give 1 + 3 + 1 = 5.
        int del = 0;
        if (evaluationClient != null)
        {
            // The folder and the database work sit in separate try blocks, so a failure to delete
            // the folder still lets the rows be removed, and the reverse.
            try
            {
                string evaluationPath =
                    Path.Combine($"{_connectionService.workspacePath}", "download", "package", evaluationClient.id);
                if (Directory.Exists(evaluationPath))
                {
                    FileHelper.DeleteFolder(evaluationPath);
                    del++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "评测活动清理失败");
                // code and msg are the controller's shared response members; 500 set here blocks
                // the success branch at the end even when del is above zero.
                code = 500;
                msg = ex.Message;
            }
            try
            {
                del += _liteDBFactory.GetLiteDatabase("Master")
                    .GetCollection<MusicAICache>()
                    .DeleteMany(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationClient.id));
                // del++ follows Delete without looking at its return value, so a found evaluation
                // whose database block throws nothing always leaves del at 1 or more.
                _liteDBFactory.GetLiteDatabase("Master")
                    .GetCollection<EvaluationClient>().Delete(evaluationClient.id);
                del++;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "评测活动清理失败");
                code = 500;
                msg = ex.Message;
            }
        }
        else
        {
            // del stays 0 on this path, so the final block cannot turn the 404 into success.
            code = 404;
            msg = "未找到评测活动！";
        }

        // A non-zero del reports success unless one of the two try blocks failed part way.
        if (del > 0 && code != 500)
        {
            code = 200;
            msg = "评测活动清理成功！";
        }

        return Ok(new
        {
            code = code,
            msg = msg,
            data = del
        });
    }

    /// <summary>
    /// Deletes everything this server holds for an evaluation matched by id and shortCode only:
    /// five folders under the workspace, its rows in seven collections, then the EvaluationClient
    /// row itself. An evaluation whose status is 0 is refused with code 400 and nothing is removed.
    /// </summary>
    [HttpPost("clean-useless")]
    [AuthToken(scopes: new[] { "admin", "teacher", "visitor" })]
    public async Task<IActionResult> CleanUseless(JsonNode json)
    {
        string evaluationId = $"{json["evaluationId"]}";
        string shortCode = $"{json["shortCode"]}";

        EvaluationClient evaluationClient = null;
        evaluationClient = _liteDBFactory.GetLiteDatabase("Master")
            .GetCollection<EvaluationClient>().FindOne(x => x.id.Equals(evaluationId) && x.shortCode.Equals(shortCode));

        int del = 0;
        if (evaluationClient != null)
        {
            // 0 is the only status value that blocks the cleanup; any other value lets it run.
            if (evaluationClient.status != 0)
            {
                try
                {
                    // Each folder counts toward del only if it existed. One failure in this try
                    // block skips all the folders after it and reports the cleanup as failed.
                    string evaluationPath =
                        Path.Combine($"{_connectionService.workspacePath}", "download", "package", evaluationId);
                    if (Directory.Exists(evaluationPath))
                    {
                        FileHelper.DeleteFolder(evaluationPath);
                        del++;
                    }

                    // All five folders are keyed by the evaluationId from the request rather than
                    // the stored record's id; the lookup requires the two to be equal, so both
                    // give the same path.
                    string musicRecordPath =
                        Path.Combine($"{_connectionService.workspacePath}", "upload", "music", "record", evaluationId);
                    if (Directory.Exists(musicRecordPath))
                    {
                        FileHelper.DeleteFolder(musicRecordPath);
                        del++;
                    }

                    string attachPath =
                        Path.Combine($"{_connectionService.workspacePath}", "upload", "attach", evaluationId);
                    if (Directory.Exists(attachPath))
                    {
                        FileHelper.DeleteFolder(attachPath);
                        del++;
                    }

                    string examAnswerPath =
                        Path.Combine($"{_connectionService.workspacePath}", "answer", "exam", evaluationId);
                    if (Directory.Exists(examAnswerPath))
                    {
                        FileHelper.DeleteFolder(examAnswerPath);
                        del++;
                    }

                    string musicAnswerPath =
                        Path.Combine($"{_connectionService.workspacePath}", "answer", "music", "record", evaluationId);
                    if (Directory.Exists(musicAnswerPath))
                    {
                        FileHelper.DeleteFolder(musicAnswerPath);
                        del++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "评测活动清理失败");
                    code = 500;
                    msg = ex.Message;
                }

                // This try runs even when a folder deletion failed. The deletions run in order, so
                // an exception leaves the remaining collections and the EvaluationClient row in
                // place, and calling the endpoint again can finish the job.
                try
                {
                    // Each DeleteMany returns the number of rows removed, so del grows by rows,
                    // not by collections. Example: 30 members, 30 student results and 2 round
                    // settings with no other rows, plus the evaluation row, give 63 before any
                    // folders are counted.
                    del += _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<EvaluationMember>()
                        .DeleteMany(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId));
                    del += _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<EvaluationMusicAIResult>()
                        .DeleteMany(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId));
                    del += _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<EvaluationRoundSetting>()
                        .DeleteMany(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId));
                    del += _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<EvaluationStudentPaper>()
                        .DeleteMany(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId));
                    del += _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<EvaluationStudentResult>()
                        .DeleteMany(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId));
                    del += _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<MusicAICache>()
                        .DeleteMany(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId));
                    del += _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<SubjectPushData>()
                        .DeleteMany(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationId));
                    // The EvaluationClient row goes last, so a failure earlier in this block
                    // leaves the evaluation findable for another attempt.
                    _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<EvaluationClient>().Delete(evaluationClient.id);
                    del++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "评测活动清理失败");
                    code = 500;
                    msg = ex.Message;
                }
            }
            else
            {
                code = 400;
                msg = "评测活动状态为有效，不能清理！";
            }
        }
        else
        {
            code = 404;
            msg = "未找到评测活动！";
        }

        // Example: a nonzero status with no folders on disk and no rows in any collection still
        // gets del 1 from the evaluation row, which is enough for code 200.
        if (del > 0 && code != 500)
        {
            code = 200;
            msg = "评测活动清理成功！";
        }

        return Ok(new
        {
            code = code,
            msg = msg,
            data = del
        });
    }

    /// <summary>
    /// Downloads an evaluation's package from the center into workspacePath/download/package/{id},
    /// reporting numbered steps to the requesting device: center check (1), read grant,
    /// evaluation.json (2), grouplist.json (3), each activity and exam paper file (4), a file check
    /// (5) and a zip from ZipHelper (6). Once the read grant is obtained, the local
    /// EvaluationClient row is replaced by the center's version whatever the file errors. Only a
    /// run with no error message returns code 200, followed by a call to the center's
    /// change-device-status endpoint.
    /// </summary>
    [HttpPost("download-package")]
    [AuthToken(scopes: new[] { "admin", "teacher", "visitor" })]
    public async Task<IActionResult> DownloadPackage(JsonNode json)
    {
        var token = GetAuthTokenInfo();
        List<string> successMsgs = new List<string>();
        List<string> errorMsgs = new List<string>();
        // result holds the two message lists by reference, so each Add below shows up in result
        // without copying.
        ManageService.EvaluationCheckFileResult result = new ManageService.EvaluationCheckFileResult()
        {
            successMsgs = successMsgs,
            errorMsgs = errorMsgs
        };
        string id = $"{json["evaluationId"]}";
        // Admin tokens fall through to an error message here; only teacher and visitor scopes can
        // download.
        if (token.scope.Equals(ExamConstant.ScopeTeacher) || token.scope.Equals(ExamConstant.ScopeVisitor))
        {
            if (_connectionService.centerIsConnected)
            {
                var teacher = _liteDBFactory.GetLiteDatabase("Master").GetCollection<Teacher>()
                    .FindOne(x => x.id.Equals(token.id));
                string shortCode = $"{json["shortCode"]}";
                string deviceId = $"{json["deviceId"]}";
                var evaluationLocal = _liteDBFactory.GetLiteDatabase("Master")
                    .GetCollection<EvaluationClient>().FindOne(x => x.id.Equals(id) && x.shortCode.Equals(shortCode));
                // Progress total sent with each step message: 10 + blobCount + 4 + paperCount +
                // number of subjects + blobCount again, all from the local record. Example: 20
                // blobs, 3 papers and 2 subjects give 10 + 20 + 4 + 3 + 2 + 20 = 59; with no local
                // record it is 0, and the check below then stops the download.
                long total = evaluationLocal == null
                    ? 0
                    : 10 + evaluationLocal.blobCount + 4 + evaluationLocal.paperCount +
                      evaluationLocal.subjects.Count() + evaluationLocal.blobCount;
                if (teacher != null && evaluationLocal != null)
                {
                    int status = Constant._Message_status_info;
                    string statusMean = status.Equals(Constant._Message_status_success) ? "成功" : "失败";
                    await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId,
                        Constant._Message_grant_type_download_file,
                        new MessageContent()
                        {
                            dataId = evaluationLocal.id,
                            dataName = evaluationLocal.name,
                            messageType = Constant._Message_type_message,
                            status = Constant._Message_status_info,
                            step = 1,
                            total = total,
                            content = "检测云端数据是否匹配..."
                        }, false);
                    // The center's answer comes back with a string code; only "200" together with
                    // a non-null evaluation lets the download go on.
                    var (evaluationFromCenter, centerCode, centerMsg) =
                        await ManageService.GetEvaluationFromCenter(GetXAuthToken(),
                            _configuration, _httpClientFactory, shortCode, evaluationLocal.id,
                            _connectionService.serverDevice?.id);
                    if (centerCode.Equals("200") && evaluationFromCenter != null)
                    {
                        await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId,
                            Constant._Message_grant_type_download_file,
                            new MessageContent()
                            {
                                dataId = evaluationLocal.id,
                                dataName = evaluationLocal.name,
                                messageType = Constant._Message_type_message,
                                status = Constant._Message_status_success,
                                step = 1,
                                total = total,
                                content = $"云端数据检测结果：{centerMsg},状态：{centerCode}"
                            }, true);
                        // The read grant is requested from the URL in configuration, while the
                        // closing device status call uses the connection service's centerUrl.
                        var serverUrl = _configuration.GetValue<string>("ExamServer:CenterUrl");
                        var sasHttpClient = _httpClientFactory.CreateClient();
                        // Removing the header before adding it keeps exactly one AuthToken value
                        // on this client; the teacher's stored token is sent here, not the
                        // caller's request header.
                        if (sasHttpClient.DefaultRequestHeaders.Contains(Constant._X_Auth_AuthToken))
                        {
                            sasHttpClient.DefaultRequestHeaders.Remove(Constant._X_Auth_AuthToken);
                        }

                        sasHttpClient.DefaultRequestHeaders.Add(Constant._X_Auth_AuthToken,
                            teacher.x_auth_token);
                        // serverId is the owner of the center's evaluation record, or "" when that
                        // owner is null.
                        HttpResponseMessage sasResponse = await sasHttpClient.PostAsJsonAsync(
                            $"{serverUrl}/blob/sas-read",
                            new
                            {
                                serverId = evaluationFromCenter.ownerId ?? ""
                            });
                        var sas = string.Empty;
                        var url = string.Empty;
                        var container = string.Empty;
                        // A successful answer supplies the sas query, the container name and the
                        // base URL; each file URL below is built as url/container/path?sas. A
                        // failed request or an unparsable body sets status to error, which ends
                        // the method at the grant check.
                        if (sasResponse.IsSuccessStatusCode)
                        {
                            var responseData = await sasResponse.Content.ReadAsStringAsync();
                            var dataForm = responseData.ToObject<JsonNode>();
                            if (dataForm != null)
                            {
                                sas = $"{dataForm["sas"]}";
                                container = $"{dataForm["name"]}";
                                url = $"{dataForm["url"]}";
                                status = Constant._Message_status_success;
                            }
                            else
                            {
                                status = Constant._Message_status_error;
                            }
                        }
                        else
                        {
                            status = Constant._Message_status_error;
                        }

                        statusMean = status.Equals(Constant._Message_status_success) ? "成功" : "失败";
                        await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId,
                            Constant._Message_grant_type_download_file,
                            new MessageContent()
                            {
                                dataId = evaluationLocal.id,
                                dataName = evaluationLocal.name,
                                messageType = Constant._Message_type_message,
                                status = status,
                                step = 1,
                                total = total,
                                content = $"获取云端下载授权=>{statusMean}"
                            }, true);
                        // Without a read grant nothing can be downloaded: the local package and
                        // record are kept as they are.
                        if (status != Constant._Message_status_success)
                        {
                            // The counts are filled in here because this early return skips the
                            // totals computed at the end of the method.
                            errorMsgs.Add($"获取云端下载授权=>{statusMean}");
                            result.checkError = result.errorMsgs.Count();
                            result.checkSuccess = result.successMsgs.Count();
                            result.checkTotal = result.checkSuccess + result.checkError;
                            return Ok(new { code = 1, msg = "下载失败！", data = result });
                        }


                        // One client with a 120-second timeout per request is shared by all file
                        // downloads, the parallel ones included.
                        var httpClient = _httpClientFactory.CreateClient();
                        httpClient.Timeout = TimeSpan.FromSeconds(120);
                        var download = Path.Combine(_connectionService.workspacePath, "download", "package");
                        var path = Path.Combine(download, evaluationFromCenter.id);
                        // The old package folder is removed before anything is fetched, so from
                        // here on it holds only what this run writes; if the run fails partway,
                        // the earlier package is already gone.
                        FileHelper.DeleteFolder(path);
                        var path_data = Path.Combine(path, "data");
                        if (!Directory.Exists(path_data))
                        {
                            Directory.CreateDirectory(path_data);
                        }

                        await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId,
                            Constant._Message_grant_type_download_file,
                            new MessageContent()
                            {
                                dataId = evaluationLocal.id,
                                dataName = evaluationLocal.name,
                                messageType = Constant._Message_type_message,
                                status = Constant._Message_status_info,
                                step = 1,
                                finish = 1,
                                total = total,
                                content = "下载前清理资源"
                            }, false);
                        string dataString = string.Empty;

                        // The remote path uses evaluationId from the request body, while local
                        // files go under the center record's id.
                        var httpResponse =
                            await httpClient.GetAsync(
                                $"{url}/{container}/package/{json["evaluationId"]}/data/evaluation.json?{sas}");

                        if (httpResponse.IsSuccessStatusCode)
                        {
                            var responseData = await httpResponse.Content.ReadAsStringAsync();
                            // dataString keeps evaluation.json, the only source of the exam paper
                            // list below; it stays empty when this download fails.
                            dataString = responseData;
                            var dataPath = Path.Combine(path_data, "evaluation.json");
                            await System.IO.File.WriteAllTextAsync(dataPath, responseData);

                            successMsgs.Add("评测信息文件evaluation.json文件下载成功！");

                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                                deviceId, Constant._Message_grant_type_download_file,
                                new MessageContent()
                                {
                                    dataId = evaluationLocal.id,
                                    dataName = evaluationLocal.name,
                                    messageType = Constant._Message_type_message,
                                    status = Constant._Message_status_success,
                                    step = 2,
                                    finish = 1,
                                    total = total,
                                    content = "评测信息文件evaluation.json文件下载成功！"
                                }, false);
                        }
                        else
                        {
                            errorMsgs.Add("评测信息文件evaluation.json文件下载失败！");
                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                                deviceId, Constant._Message_grant_type_download_file,
                                new MessageContent()
                                {
                                    dataId = evaluationLocal.id,
                                    dataName = evaluationLocal.name,
                                    messageType = Constant._Message_type_message,
                                    status = Constant._Message_status_error,
                                    step = 2,
                                    finish = 1,
                                    total = total,
                                    content = "评测信息文件evaluation.json文件下载失败！"
                                }, true);
                        }

                        var groupResponse =
                            await httpClient.GetAsync(
                                $"{url}/{container}/package/{json["evaluationId"]}/data/grouplist.json?{sas}");

                        if (groupResponse.IsSuccessStatusCode)
                        {
                            var responseData = await groupResponse.Content.ReadAsStringAsync();
                            // Saved as groupList.json although the remote file is named
                            // grouplist.json.
                            var dataPath = Path.Combine(path_data, "groupList.json");
                            await System.IO.File.WriteAllTextAsync(dataPath, responseData);

                            successMsgs.Add("评测名单grouplist.json文件下载成功！");

                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                                deviceId, Constant._Message_grant_type_download_file,
                                new MessageContent()
                                {
                                    dataId = evaluationLocal.id,
                                    dataName = evaluationLocal.name,
                                    messageType = Constant._Message_type_message,
                                    status = Constant._Message_status_success,
                                    step = 3,
                                    finish = 1,
                                    total = total,
                                    content = "评测名单grouplist.json文件下载成功！"
                                }, false);
                        }
                        else
                        {
                            errorMsgs.Add("评测名单grouplist.json文件下载失败！");
                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                                deviceId, Constant._Message_grant_type_download_file,
                                new MessageContent()
                                {
                                    dataId = evaluationLocal.id,
                                    dataName = evaluationLocal.name,
                                    messageType = Constant._Message_type_message,
                                    status = Constant._Message_status_error,
                                    step = 3,
                                    finish = 1,
                                    total = total,
                                    content = "评测名单grouplist.json文件下载失败！"
                                }, true);
                        }

                        // currCount is shared by every parallel download in both the activity and
                        // exam loops and changes only through Interlocked, so progress numbers
                        // keep rising across papers.
                        var currCount = 0;
                        // The ?. chain and the ?? fallback give an empty exam list when
                        // evaluationExams is absent or parsing yields null.
                        var evaluationExams = dataString.ToObject<JsonNode>()?["evaluationExams"]
                            ?.ToObject<List<EvaluationExam>>() ?? new List<EvaluationExam>();
                        // Denominator in progress messages: files listed in the exam papers of
                        // evaluation.json plus files listed in the local record's activity papers.
                        // Example: 2 exam papers with 5 files each and one activity paper with 3
                        // files give 13.
                        var blobCount = evaluationExams
                                            .SelectMany(x => x.papers).SelectMany(x => x.blobs).Count() +
                                        evaluationLocal.activities.SelectMany(x => x.papers)
                                            .SelectMany(x => x.blobs).Count();
                        if (CollectionHelper.IsNotEmpty(evaluationLocal.activities))
                        {
                            foreach (var activity in evaluationLocal.activities)
                            {
                                // typeName only labels progress and error messages; types other
                                // than survey and vote leave it empty.
                                var typeName = string.Empty;
                                if (!string.IsNullOrWhiteSpace(activity.type))
                                {
                                    switch (activity.type)
                                    {
                                        case "survey":
                                            typeName = "问卷调查";
                                            break;
                                        case "vote":
                                            typeName = "投票活动";
                                            break;
                                    }
                                }

                                foreach (ExtendActivityPaper paper in activity.papers)
                                {
                                    // Activity files go to path/{type}/{paperId}; exam files
                                    // further down go to path/papers/{paperId}.
                                    var path_paper = Path.Combine(path,
                                        $"{activity.type}/{paper.paperId}");

                                    // Points the paper's blob at index.json inside that folder on
                                    // the in-memory local record; the row written to the database
                                    // later is the center's record.
                                    paper.blob =
                                        $"{Path.Combine(path, $"{activity.type}/{paper.paperId}")}/index.json";
                                    if (!Directory.Exists(path_paper))
                                    {
                                        Directory.CreateDirectory(path_paper);
                                    }

                                    // Leaves one processor free without going below 1. Example: 8
                                    // processors allow 7 downloads at once; 1 processor gives
                                    // Max(1, 0) = 1.
                                    var parallelOptions = new ParallelOptions()
                                    {
                                        MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
                                    };
                                    // ForEachAsync is awaited, so the files of one paper finish
                                    // before the next paper starts; papers and activities are
                                    // handled one after another.
                                    await Parallel.ForEachAsync(paper.blobs, parallelOptions, async (blob, cancellationToken) =>
                                    {
                                        Interlocked.Increment(ref currCount);
                                        // Bytes are converted to megabytes with two decimals.
                                        // Example: 1572864 bytes gives 1.5.
                                        double size = Math.Round((blob.size * 1.00 / 1024 / 1024), 2);
                                        var fileName = Path.GetFileName(blob.path);
                                        try
                                        {
                                            var blobMessage = await httpClient.GetAsync(
                                                $"{url}/{container}/{blob.path}?{sas}", cancellationToken);

                                            if (blobMessage.IsSuccessStatusCode)
                                            {
                                                var data = await blobMessage.Content.ReadAsByteArrayAsync(cancellationToken);
                                                var ext = Path.GetExtension(blob.path);
                                                if (ext != null)
                                                {
                                                    // An extension equal to its upper-case form gets _1
                                                    // added to the file name. Example: "p/Img.PNG" is
                                                    // saved as "Img_1.PNG" while "p/img.png" keeps its
                                                    // name; a path with no extension has "" as its
                                                    // extension, which also matches, so "p/readme"
                                                    // becomes "readme_1".
                                                    if (ext.Equals(ext.ToUpper()))
                                                    {
                                                        var name=Path.GetFileNameWithoutExtension(blob.path);
                                                        await System.IO.File.WriteAllBytesAsync(
                                                            Path.Combine(path_paper,$"{name}_1{ext}"), data, cancellationToken);
                                                    }
                                                    else
                                                    {
                                                        await System.IO.File.WriteAllBytesAsync(
                                                            Path.Combine(path_paper, fileName), data, cancellationToken);
                                                    }
                                                }

                                                await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                                                    deviceId,
                                                    Constant._Message_grant_type_download_file,
                                                    new MessageContent()
                                                    {
                                                        dataId = evaluationLocal.id,
                                                        dataName = evaluationLocal.name,
                                                        messageType = Constant._Message_type_message,
                                                        step = 4,
                                                        total = total,
                                                        status = Constant._Message_status_success,
                                                        content =
                                                            $"[进度：{currCount}/{blobCount}][大小：{size}kb][{typeName}]{activity.activityName},{paper.paperName},{fileName}...文件下载成功。"
                                                    }, false);
                                            }
                                            else
                                            {
                                                var resData =
                                                    await blobMessage.Content.ReadAsStringAsync(cancellationToken);
                                                // Parallel tasks add to errorMsgs at the same time,
                                                // so each Add locks the list; successMsgs is not
                                                // touched inside the loops.
                                                lock (errorMsgs) errorMsgs.Add(
                                                    $"[{typeName}]{activity.activityName},{paper.paperName},{blob.path}文件下载失败，{blobMessage.StatusCode},{resData}");
                                                await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                                                    deviceId,
                                                    Constant._Message_grant_type_download_file,
                                                    new MessageContent()
                                                    {
                                                        dataId = evaluationLocal.id,
                                                        dataName = evaluationLocal.name,
                                                        messageType = Constant._Message_type_message,
                                                        step = 4,
                                                        total = total,
                                                        status = Constant._Message_status_error,
                                                        content =
                                                            $"[进度：{currCount}/{blobCount}][大小：{size}kb][{typeName}]{activity.activityName},{paper.paperName},{fileName}...文件下载失败，{blobMessage.StatusCode},{resData}"
                                                    }, true);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any exception, a timeout included, is recorded for
                                            // this file only; the other files of the paper keep
                                            // downloading.
                                            lock (errorMsgs) errorMsgs.Add(
                                                $"[{typeName}]{activity.activityName},{paper.paperName},{blob.path}文件下载错误，{ex.Message}");
                                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                                                deviceId,
                                                Constant._Message_grant_type_download_file,
                                                new MessageContent()
                                                {
                                                    dataId = evaluationLocal.id,
                                                    dataName = evaluationLocal.name,
                                                    messageType = Constant._Message_type_message,
                                                    step = 4,
                                                    total = total,
                                                    status = Constant._Message_status_error,
                                                    content =
                                                        $"[进度：{currCount}/{blobCount}][大小：{size}kb][{typeName}]{activity.activityName},{paper.paperName},{fileName}...文件下载错误，{ex.Message}"
                                                }, true);
                                        }
                                    });
                                }
                            }
                        }

                        // Exam papers come from evaluation.json, not from the local record, so
                        // when that file failed this loop has nothing to do.
                        foreach (var evaluationExam in evaluationExams)
                        {
                            foreach (var evaluationPaper in evaluationExam.papers)
                            {
                                var path_paper = Path.Combine(path,
                                    $"papers/{evaluationPaper.paperId}");
                                if (!Directory.Exists(path_paper))
                                {
                                    Directory.CreateDirectory(path_paper);
                                }

                                var parallelOptions = new ParallelOptions()
                                {
                                    MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
                                };
                                await Parallel.ForEachAsync(evaluationPaper.blobs, parallelOptions, async (blob, cancellationToken) =>
                                {
                                    // Exam downloads continue the same counter as the activity
                                    // downloads, so the first exam file shows one more than the
                                    // last activity file.
                                    Interlocked.Increment(ref currCount);
                                    double size = Math.Round((blob.size * 1.00 / 1024 / 1024), 2);
                                    var fileName = Path.GetFileName(blob.path);
                                    try
                                    {
                                        var blobMessage = await httpClient.GetAsync(
                                            $"{url}/{container}/{blob.path}?{sas}", cancellationToken);

                                        if (blobMessage.IsSuccessStatusCode)
                                        {
                                            var data = await blobMessage.Content.ReadAsByteArrayAsync(
                                                cancellationToken);
                                            var ext = Path.GetExtension(blob.path);
                                            if (ext != null)
                                            {
                                                if (ext.Equals(ext.ToUpper()))
                                                {
                                                    var name = Path.GetFileNameWithoutExtension(blob.path);
                                                    await System.IO.File.WriteAllBytesAsync(
                                                        Path.Combine(path_paper, $"{name}_1{ext}"), data, cancellationToken);
                                                }
                                                else
                                                {
                                                    await System.IO.File.WriteAllBytesAsync(
                                                        Path.Combine(path_paper, fileName), data, cancellationToken);
                                                }
                                            }
                                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                                                deviceId,
                                                Constant._Message_grant_type_download_file,
                                                new MessageContent()
                                                {
                                                    dataId = evaluationLocal.id,
                                                    dataName = evaluationLocal.name,
                                                    messageType = Constant._Message_type_message,
                                                    step = 4,
                                                    total = total,
                                                    status = Constant._Message_status_success,
                                                    content =
                                                        $"[进度：{currCount}/{blobCount}][大小：{size}kb]{evaluationExam.subjectName},{evaluationPaper.paperName},{fileName}...文件下载成功。"
                                                }, false);
                                        }
                                        else
                                        {
                                            var resData =
                                                await blobMessage.Content.ReadAsStringAsync(cancellationToken);
                                            lock (errorMsgs) errorMsgs.Add(
                                                $"{evaluationExam.subjectName},{evaluationPaper.paperName},{blob.path}文件下载失败，{blobMessage.StatusCode},{resData}");
                                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                                                deviceId,
                                                Constant._Message_grant_type_download_file,
                                                new MessageContent()
                                                {
                                                    dataId = evaluationLocal.id,
                                                    dataName = evaluationLocal.name,
                                                    messageType = Constant._Message_type_message,
                                                    step = 4,
                                                    total = total,
                                                    status = Constant._Message_status_error,
                                                    content =
                                                        $"[进度：{currCount}/{blobCount}][大小：{size}kb]{evaluationExam.subjectName},{evaluationPaper.paperName},{fileName}...文件下载失败，{blobMessage.StatusCode},{resData}"
                                                }, true);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        lock (errorMsgs) errorMsgs.Add(
                                            $"{evaluationExam.subjectName},{evaluationPaper.paperName},{blob.path}文件下载错误，{ex.Message}");
                                        await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                                            deviceId,
                                            Constant._Message_grant_type_download_file,
                                            new MessageContent()
                                            {
                                                dataId = evaluationLocal.id,
                                                dataName = evaluationLocal.name,
                                                messageType = Constant._Message_type_message,
                                                step = 4,
                                                total = total,
                                                status = Constant._Message_status_error,
                                                content =
                                                    $"[进度：{currCount}/{blobCount}][大小：{size}kb]{evaluationExam.subjectName},{evaluationPaper.paperName},{fileName}...文件下载错误，{ex.Message}"
                                            }, true);
                                    }
                                });
                            }
                        }

                        // The center's record replaces the local row here, after all downloads,
                        // whether or not some files failed.
                        _liteDBFactory.GetLiteDatabase("Master").GetCollection<EvaluationClient>().Upsert(evaluationFromCenter);
                        await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                            deviceId,
                            Constant._Message_grant_type_download_file,
                            new MessageContent()
                            {
                                dataId = evaluationLocal.id,
                                dataName = evaluationLocal.name,
                                messageType = Constant._Message_type_message,
                                step = 4,
                                finish = 1,
                                total = total,
                                status = Constant._Message_status_info,
                                content = "评测试卷下载完成"
                            }, false);
                        (successMsgs, errorMsgs) = await ManageService.CheckFile(evaluationFromCenter, successMsgs, errorMsgs,
                            _signalRExamServerHub, _memoryCache, _logger,
                            deviceId, path, Constant._Message_grant_type_download_file, 5);
                        await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                            deviceId,
                            Constant._Message_grant_type_download_file,
                            new MessageContent()
                            {
                                dataId = evaluationLocal.id,
                                dataName = evaluationLocal.name,
                                messageType = Constant._Message_type_message,
                                step = 5,
                                finish = 1,
                                total = total,
                                status = Constant._Message_status_info,
                                content = "评测完整性验证完成"
                            }, false);

                        await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                            deviceId,
                            Constant._Message_grant_type_download_file,
                            new MessageContent()
                            {
                                dataId = evaluationLocal.id,
                                dataName = evaluationLocal.name,
                                messageType = Constant._Message_type_message,
                                step = 6,
                                total = total,
                                status = Constant._Message_status_info,
                                content = "正在创建压缩包，请稍等..."
                            }, false);

                        //创建压缩包
                        var download_zip = Path.Combine(_connectionService.workspacePath, "download", "zip");
                        if (!Directory.Exists(download_zip))
                        {
                            Directory.CreateDirectory(download_zip);
                        }

                        // The zip name joins the evaluation id and its blobHash, and openCode is
                        // passed to ZipHelper along with the package folder. Example: id E1 with
                        // hash H1 gives download/zip/E1-H1.zip; success is read from Item1.
                        var zipPath = Path.Combine(download_zip, $"{evaluationFromCenter.id}-{evaluationFromCenter.blobHash}.zip");
                        var zipResult = ZipHelper.CreatePasswordProtectedZip(path, zipPath, evaluationFromCenter.openCode,_signalRExamServerHub, _memoryCache, _logger,
                            deviceId, evaluationLocal, total);
                        if (zipResult.Item1)
                        {
                            successMsgs.Add("评测数据压缩包创建成功！");
                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                                deviceId,
                                Constant._Message_grant_type_download_file,
                                new MessageContent()
                                {
                                    dataId = evaluationLocal.id,
                                    dataName = evaluationLocal.name,
                                    messageType = Constant._Message_type_message,
                                    step = 6,
                                    finish = 1,
                                    total = total,
                                    status = Constant._Message_status_success,
                                    content = "评测数据压缩包创建成功！"
                                }, false);
                        }
                        else
                        {
                            errorMsgs.Add("评测数据压缩包创建失败！");
                            await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                                deviceId,
                                Constant._Message_grant_type_download_file,
                                new MessageContent()
                                {
                                    dataId = evaluationLocal.id,
                                    dataName = evaluationLocal.name,
                                    messageType = Constant._Message_type_message,
                                    step = 6,
                                    finish = 1,
                                    total = total,
                                    status = Constant._Message_status_error,
                                    content = "评测数据压缩包创建失败！"
                                }, true);
                        }
                    }
                    else
                    {
                        // Center check failed: one error message is added and the method goes
                        // straight to the final counts, returning code 1.
                        string centerCheckMsg = $"云端数据检测结果：{centerMsg},状态：{centerCode}";
                        errorMsgs.Add(centerCheckMsg);
                        await _signalRExamServerHub.SendMessage(_memoryCache, _logger,
                            deviceId, Constant._Message_grant_type_download_file,
                            new MessageContent()
                            {
                                dataId = evaluationLocal.id,
                                dataName = evaluationLocal.name,
                                messageType = Constant._Message_type_message,
                                step = 1,
                                finish = 1,
                                total = total,
                                status = Constant._Message_status_error,
                                content = centerCheckMsg
                            }, true);
                    }
                }
                else
                {
                    // Both parts are appended, so a missing teacher and a missing evaluation give
                    // both texts after the common prefix.
                    string noTeacherMsg = teacher == null ? "未找到教师信息" : "";
                    string noEvaluationMsg = evaluationLocal == null ? "未找到评测信息" : "";
                    errorMsgs.Add($"用户信息或未找到评测信息！{noTeacherMsg}{noEvaluationMsg}");
                }
            }
            else
            {
                errorMsgs.Add("云端数据中心未连接");
            }
        }
        else
        {
            errorMsgs.Add("请使用教师或访客账号登录!");
        }
        result.checkError = result.errorMsgs.Count();
        result.checkSuccess = result.successMsgs.Count();
        result.checkTotal = result.checkSuccess + result.checkError;
        // A single error message, one failed file included, makes the whole download return code 1
        // and skips the device status call.
        if (result.errorMsgs.Count() == 0)
        {
            if (_connectionService.centerIsConnected)
            {
                try
                {
                    // The status call has a 5-second timeout; an exception is only logged and a
                    // failed status code adds no message, so neither changes code 200.
                    var httpClient = _httpClientFactory.CreateClient();
                    httpClient.Timeout = TimeSpan.FromSeconds(5);
                    var serverUrl = _connectionService.centerUrl;

                    var response = await httpClient.PostAsJsonAsync($"{serverUrl}/evaluation-sync/change-device-status",
                        new
                        {
                            deviceCode = _connectionService.serverDevice.deviceId,
                            evaluationId = id
                        });
                    if (response.IsSuccessStatusCode)
                    {
                        successMsgs.Add("设备状态更新成功！");
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "更新设备状态失败");
                }
            }

            return Ok(new
            {
                code = 200,
                msg = "下载成功！",
                data = result
            });
        }

        return Ok(new
        {
            code = 1,
            msg = "下载失败！",
            data = result
        });
    }
    /// <summary>
    /// Checks that an evaluation's downloaded package is on disk and complete. evaluationId and
    /// openCode must be non-empty, and id, openCode and shortCode must all match a stored
    /// evaluation. ManageService.CheckFile reports per-file results to the device under the
    /// check-file grant type, and the response is code 200 only when no error message was
    /// collected.
    /// </summary>
    [HttpPost("open-evaluation")]
    [AuthToken(new[] { "admin", "teacher", "visitor" })]
    public async Task<IActionResult> OpenEvaluation(JsonNode json)
    {
        string deviceId = $"{json["deviceId"]}";
        string evaluationId = $"{json["evaluationId"]}";
        string openCode = $"{json["openCode"]}";
        string shortCode = $"{json["shortCode"]}";
        var token = GetAuthTokenInfo();
        List<string> successMsgs = new List<string>();
        List<string> errorMsgs = new List<string>();
        ManageService.EvaluationCheckFileResult result = new ManageService.EvaluationCheckFileResult()
        {
            successMsgs = successMsgs,
            errorMsgs = errorMsgs
        };
        if (!string.IsNullOrEmpty(openCode) && !string.IsNullOrEmpty(evaluationId))
        {
            var evaluationLocal = _liteDBFactory.GetLiteDatabase("Master")
                .GetCollection<EvaluationClient>().FindOne(x => x.id.Equals(evaluationId) && x.openCode.Equals(openCode) && x.shortCode.Equals(shortCode));
            if (evaluationLocal != null)
            {
                await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId,
                    Constant._Message_grant_type_check_file,
                    new MessageContent()
                    {
                        dataId = evaluationLocal.id,
                        dataName = evaluationLocal.name,
                        messageType = Constant._Message_type_message,
                        status = Constant._Message_status_info,
                        content = "开始检查评测信息文件.."
                    }, false);
                var download = Path.Combine(_connectionService.workspacePath, "download", "package");
                string evaluationPath = Path.Combine(download, evaluationLocal.id);
                var path = Path.Combine(_connectionService.workspacePath, "download", "package", evaluationLocal.id);
                // Without the package folder the check stops with a single error; nothing is
                // downloaded here.
                if (Directory.Exists(path))
                {
                    var keyname = $"{Constant._KeyEvaluationZipExtract}:{evaluationId}:{openCode}";
                    successMsgs.Add("加载评测试卷文件包！");
                    bool flagCopy = false;
                    if (Directory.Exists(evaluationPath))
                    {
                        (successMsgs, errorMsgs) = await ManageService.CheckFile(evaluationLocal,
                            successMsgs, errorMsgs, _signalRExamServerHub, _memoryCache, _logger,
                            deviceId, evaluationPath, Constant._Message_grant_type_check_file);
                        // Any error from the check deletes the whole package folder, so the
                        // evaluation has to be downloaded again before it can pass.
                        if (errorMsgs.Count() > 0)
                        {
                            FileHelper.DeleteFolder(evaluationPath);
                            flagCopy = true;
                        }
                        else
                        {
                            DirectoryInfo dir = new DirectoryInfo(evaluationPath); //文件路径
                            DateTime fileCreateTime = dir.CreationTime; //获取文件的生成时间
                            DateTime currentTime = DateTime.Now; //本机系统时间
                            // 计算时间差（以天数展示，超过两天建议更新）
                            var days = (currentTime - fileCreateTime).TotalDays;
                            // Age is measured from the folder's creation time. Example: a folder
                            // created 3.5 days ago gives 3.5, which is over 2.
                            if (days > 2)
                            {
                                flagCopy = true;
                            }
                        }

                    }
                    else
                    {
                        flagCopy = true;
                    }

                    flagCopy = false;

                    if (flagCopy)
                    {
                        FileHelper.DeleteFolder(evaluationPath);
                        if (!Directory.Exists(evaluationPath))
                        {
                            Directory.CreateDirectory(evaluationPath);
                        }

                        successMsgs.Add("评测试卷文件包解压成功！");
                        (successMsgs, errorMsgs) = await ManageService.CheckFile(evaluationLocal,
                            successMsgs, errorMsgs, _signalRExamServerHub, _memoryCache, _logger,
                            deviceId, evaluationPath, Constant._Message_grant_type_check_file);
                    }
                    else
                    {
                        (successMsgs, errorMsgs) = await ManageService.CheckFile(evaluationLocal,
                            successMsgs, errorMsgs, _signalRExamServerHub, _memoryCache, _logger,
                            deviceId, evaluationPath, Constant._Message_grant_type_check_file);
                        successMsgs.Add("评测试卷文件包检测成功！");
                    }
                }
                else
                {
                    errorMsgs.Add("评测试卷文件包不存在！");
                }
            }
            else
            {
                errorMsgs.Add("未找到评测信息！");
            }
        }
        else
        {
            errorMsgs.Add("评测ID或提取码均未填写！");
        }

        // Totals are read from the lists held by result; code 200 needs zero error messages.
        result.checkTotal = result.errorMsgs.Count() + result.successMsgs.Count();
        result.checkError = result.errorMsgs.Count();
        result.checkSuccess = result.successMsgs.Count();
        if (result.errorMsgs.Count() == 0)
        {
            return Ok(new
            {
                code = 200,
                msg = "校验成功！",
                data = result
            });
        }

        return Ok(new
        {
            code = 1,
            msg = "校验失败！",
            data = result
        });
    }

    /// <summary>
    /// Looks up a local evaluation by shortCode, evaluationId or both, optionally compares it with
    /// the center's copy, and lets ManageService.CheckData build the check result. The evaluation
    /// is returned as a dictionary of its properties without openCode. The response code is 200
    /// whenever at least one of the two keys was given; the outcome is carried in checkResult.
    /// </summary>
    [HttpPost("check-evaluation")]
    [AuthToken(new[] { "admin", "teacher", "visitor" })]
    public async Task<IActionResult> CheckEvaluation(JsonNode json)
    {
        string shortCode = $"{json["shortCode"]}";
        string evaluationId = $"{json["evaluationId"]}";
        string checkCenter = $"{json["checkCenter"]}";
        string deviceId = $"{json["deviceId"]}";
        
        var result = string.Empty;
        string msg = string.Empty;
        var collectionEvaluation = _liteDBFactory.GetLiteDatabase("Master")
            .GetCollection<EvaluationClient>();
        // Conditions are added with And only for the keys supplied, so with both keys an
        // evaluation must match both.
        var filterEvaluation = ExpressionHelper.True<EvaluationClient>();
        var token = GetAuthTokenInfo();
        if (!string.IsNullOrEmpty(shortCode) || !string.IsNullOrEmpty(evaluationId))
        {
            if (!string.IsNullOrEmpty(shortCode))
            {
                // Rows with a blank shortCode never match a supplied shortCode.
                filterEvaluation = filterEvaluation.And(x => !string.IsNullOrWhiteSpace(x.shortCode) && x.shortCode.Equals(shortCode));
            }
    
            if (!string.IsNullOrWhiteSpace(evaluationId))
            {
                filterEvaluation = filterEvaluation.And(x => x.id.Equals(evaluationId));
            }
        }
        else
        {
            return Ok(new
            {
                code = 400,
                msg = $"评测ID或提取码均未填写！"
            });
        }
        var evaluationClients = collectionEvaluation.Find(filterEvaluation);
        EvaluationClient evaluationLocal = null;
        EvaluationClient evaluationCenter = null;
        if (evaluationClients != null && evaluationClients.Count() > 0)
        {
            // With several matches only the first one found is used.
            evaluationLocal = evaluationClients.First();
        }
        List<string> successMsgs = new List<string>();
        List<string> errorMsgs = new List<string>();
        // Only the exact string "1" asks the center; without it result stays empty and CheckData
        // gets no center record.
        if ("1".Equals(checkCenter ?? ""))
        {
            if (_connectionService.centerIsConnected)
            {
                // For an admin token on a connected server no center call is made and result stays
                // empty, so the check is reported as an error with an empty status.
                if (token.scope.Equals(ExamConstant.ScopeTeacher) || token.scope.Equals(ExamConstant.ScopeVisitor))
                {
                    var teacher = _liteDBFactory.GetLiteDatabase("Master").GetCollection<Teacher>()
                        .FindOne(x => x.id.Equals(token.id));
                    if (teacher != null)
                    {
                        (evaluationCenter, result, msg) = await ManageService.GetEvaluationFromCenter(GetXAuthToken(), _configuration,
                            _httpClientFactory, shortCode, evaluationId, _connectionService.serverDevice?.id);
                    }
                    else
                    {
                        result = "401";
                        msg = "当前登录账号未找到";
                    }
                }

            }
            else
            {
                result = "404";
                msg = "云端数据中心未连接";
            }

            if (result.Equals("200"))
            {
                successMsgs.Add($"云端数据检测结果：{msg},状态：{result}");
            }
            else
            {
                errorMsgs.Add($"云端数据检测结果：{msg},状态：{result}");
            }
        }

        (var checkResult, evaluationLocal) = ManageService.CheckData(evaluationLocal, evaluationCenter,
            successMsgs, errorMsgs,_liteDBFactory,result, _connectionService);
        Dictionary<string, object> evaluationDic = null;
                        if (evaluationLocal != null)
                        {
                            var path = Path.Combine(_connectionService.workspacePath,"download","package",evaluationLocal.id);
                            // A missing package folder sets the zip, blob, data and group list
                            // flags to 1 and copies sizes and student count from the local record
                            // into checkResult.
                            if (!Directory.Exists(path))
                            {
                                checkResult.zip = 1;
                                checkResult.blob = 1;
                                checkResult.data = 1;
                                checkResult.groupList = 1;
                                checkResult.blobSize = evaluationLocal.blobSize;
                                checkResult.dataSize = evaluationLocal.dataSize;
                                checkResult.studentCount = evaluationLocal.studentCount;
                                errorMsgs.Add("评测文件包压缩包不存在，需要重新下载评测！");
                            }
                    
                            // Reflection copies each public property except openCode, so this
                            // response does not carry the open code.
                            var properties = evaluationLocal.GetType().GetProperties();
                            evaluationDic = new Dictionary<string, object>();
                            foreach (var property in properties)
                            {
                                if (!property.Name.Equals("openCode"))
                                {
                                    evaluationDic[property.Name] = property.GetValue(evaluationLocal);
                                }
                            }
                        }

                        return Ok(new { code = 200, data = evaluationDic,checkResult = checkResult });
    }

    /// <summary>
    /// Lists the round settings of an evaluation matched by id, shortCode and openCode. Order is
    /// activate descending, then startline and createTime descending, so an active setting comes
    /// first and, among equals, the latest start. Code 2 means no settings exist and code 1 that no
    /// evaluation matched.
    /// </summary>
    [HttpPost("list-evaluation-round")]
    [AuthToken(scopes: new[] { "admin", "teacher", "visitor" })]
    public IActionResult ListEvaluationRound(JsonNode json)
    {
        string evaluationId = $"{json["evaluationId"]}";
        string openCode = $"{json["openCode"]}";
        string shortCode = $"{json["shortCode"]}";

        var evaluationClient = _liteDBFactory.GetLiteDatabase("Master")
            .GetCollection<EvaluationClient>().FindOne(x => x.id.Equals(evaluationId) && x.shortCode.Equals(shortCode) && x.openCode.Equals(openCode));
        if (evaluationClient != null)
        {
            var settings = _liteDBFactory.GetLiteDatabase("Master")
                .GetCollection<EvaluationRoundSetting>()
                .Find(x => x.evaluationId.Equals(evaluationClient.id))
                .OrderByDescending(x => x.activate).ThenByDescending(x => x.startline).ThenByDescending(x => x.createTime);
            if (CollectionHelper.IsNotEmpty(settings))
            {
                return Ok(new
                {
                    code = 200,
                    msg = "OK",
                    data = settings.ToList()
                });
            }

            return Ok(new
            {
                code = 2,
                msg = "未设置开考信息！"
            });
        }

        return Ok(new
        {
            code = 1,
            msg = "未找到评测信息！"
        });
    }

    /// <summary>
    /// Loads one round setting and the answer records of its students, marking students whose
    /// required work is complete. Students are the EvaluationMember rows whose roundId is the
    /// setting id, and records are updated only when the number of result records equals the number
    /// of members. A student is complete when every subject result is finished (or the evaluation
    /// has no subjects) and the music AI result is finished (or the evaluation has no music part);
    /// complete students get finished 2 and are saved.
    /// </summary>
    [HttpPost("load-evaluation-round")]
    [AuthToken(scopes: new[] { "admin", "teacher", "visitor" })]
    public IActionResult LoadEvaluationRound(JsonNode json)
    {
        string evaluationId = $"{json["evaluationId"]}";
        string openCode = $"{json["openCode"]}";
        string shortCode = $"{json["shortCode"]}";
        string settingId = $"{json["settingId"]}";

        var evaluationClient = _liteDBFactory.GetLiteDatabase("Master")
            .GetCollection<EvaluationClient>()
            .FindOne(x => x.id.Equals(evaluationId) && x.shortCode.Equals(shortCode) && x.openCode.Equals(openCode));
        EvaluationRoundSetting setting = null;
        if (evaluationClient != null)
        {
            setting = _liteDBFactory.GetLiteDatabase("Master")
                .GetCollection<EvaluationRoundSetting>()
                .FindOne(x => x.id.Equals(settingId) && x.evaluationId.Equals(evaluationClient.id));
            if (setting != null)
            {
                IEnumerable<EvaluationStudentResult> resultsStudent = null;
                // Members are chosen by roundId, so only students assigned to this round are
                // loaded.
                var members = _liteDBFactory.GetLiteDatabase("Master").GetCollection<EvaluationMember>()
                    .Find(x => x.evaluationId.Equals(evaluationClient.id) && x.roundId.Equals(setting.id));
                if (members != null && members.Count() > 0)
                {
                    resultsStudent = _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<EvaluationStudentResult>()
                        .Find(x => members.Select(m => m.id).Contains(x.studentId)
                                   && !string.IsNullOrWhiteSpace(x.evaluationId) &&
                                   x.evaluationId.Equals(evaluationClient.id));

                    // Count check only: 30 members with 28 result records return the mismatch
                    // message with the records unchanged and nothing saved.
                    if (resultsStudent.Count() == members.Count())
                    {
                        List<EvaluationStudentResult> exportResultList =
                            new List<EvaluationStudentResult>();
                        foreach (var result in resultsStudent)
                        {
                            bool flagSubjectComplete = false;

                            bool flagMusicComplete = false;

                            bool flagActivitiesComplete = false;

                            bool flagSurveyComplete = false;

                            // Records already at 2 are skipped, so they are neither rechecked nor
                            // saved again.
                            if (result.finished != 2)
                            {
                                //试卷检查
                                if (CollectionHelper.IsNotEmpty(evaluationClient.subjects))
                                {
                                    var unfinishedSubjectResults =
                                        result.subjectResults.Where(x => x.finished != 1);
                                    // Where never returns null; a student with no subject results
                                    // at all yields an empty sequence and counts as complete.
                                    if (unfinishedSubjectResults == null || unfinishedSubjectResults.Count() == 0)
                                    {
                                        flagSubjectComplete = true;
                                    }
                                }
                                else
                                {
                                    flagSubjectComplete = true;
                                }

                                //AI专项检查
                                if (evaluationClient.music != null)
                                {
                                    // A null musicAIResult makes the comparison null == 1, which
                                    // is false, so the student is not complete.
                                    if (result.musicAIResult?.finished == 1)
                                    {
                                        flagMusicComplete = true;
                                    }
                                }
                                else
                                {
                                    flagMusicComplete = true;
                                }

                                //获取试卷活动列表
                                if (CollectionHelper.IsNotEmpty(evaluationClient.activities))
                                {
                                    // Vote and survey activities are each compared with the
                                    // student's results of the same type through
                                    // CheckAllActivitiesAndPapersFinished; a comparison runs only
                                    // when the evaluation has at least one activity of that type
                                    // and the student's result list is not empty.
                                    var voteActivities = evaluationClient.activities.FindAll(x =>
                                        !string.IsNullOrWhiteSpace(x.type) && x.type.Equals("vote"));
                                    if (CollectionHelper.IsNotEmpty(voteActivities) &&
                                        CollectionHelper.IsNotEmpty(result.activityResults))
                                    {
                                        var activityResults = result.activityResults.FindAll(x =>
                                            !string.IsNullOrWhiteSpace(x.type) && x.type.Equals("vote"));
                                        var activities = evaluationClient.activities.FindAll(x =>
                                            !string.IsNullOrWhiteSpace(x.type) && x.type.Equals("vote"));
                                        bool check = CheckAllActivitiesAndPapersFinished(activities, activityResults);
                                        if (check)
                                        {
                                            flagActivitiesComplete = true;
                                        }
                                    }

                                    var surveyActivities = evaluationClient.activities.FindAll(x =>
                                        !string.IsNullOrWhiteSpace(x.type) && x.type.Equals("survey"));
                                    if (CollectionHelper.IsNotEmpty(surveyActivities) &&
                                        CollectionHelper.IsNotEmpty(result.activityResults))
                                    {
                                        var activityResults = result.activityResults.FindAll(x =>
                                            !string.IsNullOrWhiteSpace(x.type) && x.type.Equals("survey"));
                                        var activities = evaluationClient.activities.FindAll(x =>
                                            !string.IsNullOrWhiteSpace(x.type) && x.type.Equals("survey"));
                                        bool check = CheckAllActivitiesAndPapersFinished(activities, activityResults);
                                        if (check)
                                        {
                                            flagSurveyComplete = true;
                                        }
                                    }
                                }
                                else
                                {
                                    flagActivitiesComplete = true;
                                    flagSurveyComplete = true;
                                }

                                // finished becomes 2 from the subject and music checks together,
                                // and the record joins the single upsert after the loop.
                                if (flagSubjectComplete && flagMusicComplete)
                                {
                                    result.finished = 2;
                                    exportResultList.Add(result);
                                }
                            }
                        }

                        if (CollectionHelper.IsNotEmpty(exportResultList))
                        {
                            _liteDBFactory.GetLiteDatabase("Master")
                                .GetCollection<EvaluationStudentResult>().Upsert(exportResultList);
                        }

                        return Ok(new { code = 200, setting = setting, data = resultsStudent });
                    }

                    // A count mismatch still answers code 200, with a msg and the unchanged
                    // records.
                    return Ok(new
                        { code = 200, msg = "学生作答信息数量不匹配", setting = setting, data = resultsStudent });
                }

                return Ok(new
                    { code = 200, msg = "未分配学生名单，或名单没有学生！", setting = setting, data = resultsStudent });
            }

            return Ok(new
            {
                code = 2,
                msg = "未设置开考信息！"
            });
        }

        return Ok(new
        {
            code = 1,
            msg = "未找到评测信息！"
        });
    }

    /// <summary>
    /// Returns answer records for the students of the given classes, with the same completion
    /// marking as LoadEvaluationRound. Students come from EvaluationMember rows whose classId is in
    /// groupList, not from a round setting, and no match between member and result counts is
    /// required. Blank class ids are dropped, and an empty list gives code 2.
    /// </summary>
    [HttpPost("view-evaluation-results")]
    [AuthToken(scopes: new[] { "admin", "teacher", "visitor" })]
    public IActionResult ViewEvaluationResults(JsonNode json)
    {
        string evaluationId = $"{json["evaluationId"]}";
        string openCode = $"{json["openCode"]}";
        string shortCode = $"{json["shortCode"]}";
        var groupObjects = json["groupList"];

        var evaluationClient = _liteDBFactory.GetLiteDatabase("Master")
            .GetCollection<EvaluationClient>()
            .FindOne(x => x.id.Equals(evaluationId) && x.shortCode.Equals(shortCode) && x.openCode.Equals(openCode));
        if (evaluationClient != null)
        {
            List<string> groupIds = new List<string>();
            // AsArray expects a JSON array; an object or scalar under groupList throws instead of
            // being ignored.
            if (groupObjects != null && groupObjects.AsArray().Count > 0)
            {
                foreach (var groupObject in groupObjects.AsArray())
                {
                    var groupId = $"{groupObject["id"]}";
                    if (!string.IsNullOrWhiteSpace(groupId))
                    {
                        groupIds.Add(groupId);
                    }
                }
            }

            if (groupIds.Count == 0)
            {
                return Ok(new
                {
                    code = 2,
                    msg = "未指定班级！"
                });
            }

            // groupIds.Contains inside the query matches a member of any listed class.
            var members = _liteDBFactory.GetLiteDatabase("Master")
                .GetCollection<EvaluationMember>()
                .Find(x => x.evaluationId.Equals(evaluationClient.id) && groupIds.Contains(x.classId));
            if (members == null || members.Count() == 0)
            {
                return Ok(new
                    { code = 200, msg = "未分配学生名单，或名单没有学生！", data = new List<EvaluationStudentResult>() });
            }
            else
            {
                var results =
                    _liteDBFactory.GetLiteDatabase("Master").GetCollection<EvaluationStudentResult>().Find(
                        x => members.Select(m => m.id).Contains(x.studentId) &&
                             !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(evaluationClient.id));
                List<EvaluationStudentResult> exportResultList =
                    new List<EvaluationStudentResult>();
                foreach (var result in results)
                {
                    bool flagSubjectComplete = false;

                    bool flagMusicComplete = false;

                    bool flagActivitiesComplete = false;

                    bool flagSurveyComplete = false;

                    if (result.finished != 2)
                    {
                        //试卷检查
                        if (CollectionHelper.IsNotEmpty(evaluationClient.subjects))
                        {
                            var unfinishedSubjectResults =
                                result.subjectResults.Where(x => x.finished != 1);
                            if (unfinishedSubjectResults == null || unfinishedSubjectResults.Count() == 0)
                            {
                                flagSubjectComplete = true;
                            }
                        }
                        else
                        {
                            flagSubjectComplete = true;
                        }

                        //AI专项检查
                        if (evaluationClient.music != null)
                        {
                            if (result.musicAIResult?.finished == 1)
                            {
                                flagMusicComplete = true;
                            }
                        }
                        else
                        {
                            flagMusicComplete = true;
                        }

                        //获取试卷活动列表
                        if (CollectionHelper.IsNotEmpty(evaluationClient.activities))
                        {
                            var voteActivities = evaluationClient.activities.FindAll(x =>
                                !string.IsNullOrWhiteSpace(x.type) && x.type.Equals("vote"));
                            if (CollectionHelper.IsNotEmpty(voteActivities) &&
                                CollectionHelper.IsNotEmpty(result.activityResults))
                            {
                                var activityResults = result.activityResults.FindAll(x =>
                                    !string.IsNullOrWhiteSpace(x.type) && x.type.Equals("vote"));
                                var activities = evaluationClient.activities.FindAll(x =>
                                    !string.IsNullOrWhiteSpace(x.type) && x.type.Equals("vote"));
                                bool check = CheckAllActivitiesAndPapersFinished(activities, activityResults);
                                if (check)
                                {
                                    flagActivitiesComplete = true;
                                }
                            }

                            var surveyActivities = evaluationClient.activities.FindAll(x =>
                                !string.IsNullOrWhiteSpace(x.type) && x.type.Equals("survey"));
                            if (CollectionHelper.IsNotEmpty(surveyActivities) &&
                                CollectionHelper.IsNotEmpty(result.activityResults))
                            {
                                var activityResults = result.activityResults.FindAll(x =>
                                    !string.IsNullOrWhiteSpace(x.type) && x.type.Equals("survey"));
                                var activities = evaluationClient.activities.FindAll(x =>
                                    !string.IsNullOrWhiteSpace(x.type) && x.type.Equals("survey"));
                                bool check = CheckAllActivitiesAndPapersFinished(activities, activityResults);
                                if (check)
                                {
                                    flagSurveyComplete = true;
                                }
                            }
                        }
                        else
                        {
                            flagActivitiesComplete = true;
                            flagSurveyComplete = true;
                        }

                        // Completed records are saved in one upsert after the loop and returned
                        // along with every other result.
                        if (flagSubjectComplete && flagMusicComplete)
                        {
                            result.finished = 2;
                            exportResultList.Add(result);
                        }
                    }
                }

                if (CollectionHelper.IsNotEmpty(exportResultList))
                {
                    _liteDBFactory.GetLiteDatabase("Master").GetCollection<EvaluationStudentResult>()
                        .Upsert(exportResultList);
                }


                // This emptiness test comes after the loop and the save; an empty result set gives
                // code 200 with an empty list.
                if (results == null || results.Count() == 0)
                {
                    return Ok(new
                        {
                            code = 200, msg = "未找到作答结果！", data = new List<EvaluationStudentResult>()
                        }

                    );
                }

                return Ok(new
                    {
                        code = 200,
                        data = results
                    }

                );
            }
        }

        return Ok(new
        {
            code = 1,
            msg = "未找到评测信息！"
        });
    }

    /// <summary>
    /// Decides whether a student's activity results cover exactly the given activities: each
    /// (activity id, paper id) pair needs a result matched by originalId, no result may point
    /// elsewhere, each result's activityId must equal its activity's, and each paper result needs
    /// at least one item. Example: activity a1 with papers p1 and p2 against result a1 holding p1
    /// and p2, each with items, is true; a result holding p1 twice has the same pair count but
    /// fails the subset check because p2 is missing.
    /// </summary>
    private bool CheckAllActivitiesAndPapersFinished(List<ClientExtendActivity>? activities,
        List<ExtendActivityResult>? activityResults)
    {
        //校验null
        if (activities == null)
        {
            // No activities: true only when there are no results either, null or empty.
            return activityResults == null || !activityResults.Any();
        }

        if (!activities.Any())
        {
            // An empty activity list passes only with a non-null, empty result list; a null result
            // list here gives false, unlike the null case above.
            return activityResults != null && !activityResults.Any();
        }

        // Activities exist but there are no results: false.
        if (activityResults == null || !activityResults.Any())
        {
            return false;
        }

        // 校验activity和paper的唯一性组合是否完全匹配
        var activityPaperPairs = activities
            .Where(act => act.id != null)
            .SelectMany(act => act.papers.Where(paper => paper.paperId != null)
                .Select(paper => (activityId: act.id, paperId: paper.paperId)))
            .ToList();

        // Pairs with a null activity id, originalId or paperId are left out of both lists, so they
        // take no part in the count comparison below.
        var resultPaperPairs = activityResults
            .Where(res => res.originalId != null)
            .SelectMany(res => res.papers.Where(paper => paper.paperId != null)
                .Select(paper => (activityId: res.originalId, paperId: paper.paperId)))
            .ToList();

        // Equal counts are needed but not enough: a duplicate pair can balance a missing one,
        // which the set checks catch.
        if (activityPaperPairs.Count != resultPaperPairs.Count)
        {
            return false;
        }

        // Grouping by activity turns the pairs into paper-id sets, so duplicate papers within one
        // activity collapse here.
        var activityPaperDict = activityPaperPairs
            .GroupBy(item => item.activityId)
            .ToDictionary(
                group => group.Key,
                group => group.Select(item => item.paperId).ToHashSet());

        // Convert resultPaperPairs to a dictionary for easier comparison
        var resultPaperDict = resultPaperPairs
            .GroupBy(item => item.activityId)
            .ToDictionary(
                group => group.Key,
                group => group.Select(item => item.paperId).ToHashSet());

        // Check if every combination in activityPaperPairs is contained in resultPaperPairs
        foreach (var (activityId, paperSet) in activityPaperDict)
        {
            if (!resultPaperDict.TryGetValue(activityId, out var resultPaperSet))
            {
                return false;
            }

            // Each paper of an activity must appear among the result papers for that activity;
            // extra result papers are caught in the loop below.
            if (!paperSet.IsSubsetOf(resultPaperSet))
            {
                return false;
            }
        }

        // Check if there are any papers where paperId is null or items is empty in resultPaperPairs
        foreach (var result in activityResults)
        {
            // Each result must point, through originalId, at one of the given activities.
            if (result.originalId == null || !activityPaperDict.ContainsKey(result.originalId))
            {
                return false;
            }

            // originalId is matched against the activity's id, while activityId is a separate
            // field that must also agree.
            var activity = activities.FirstOrDefault(act => act.id == result.originalId);
            if (activity == null || result.activityId != activity.activityId)
            {
                return false;
            }

            foreach (var paper in result.papers)
            {
                if (paper.paperId == null)
                {
                    return false;
                }

                if (!activityPaperDict[result.originalId].Contains(paper.paperId))
                {
                    return false;
                }

                // A paper result with no items counts as unfinished and fails the whole check.
                if (!paper.items.Any())
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Saves a round setting sent as the request body and assigns student papers for it. The
    /// evaluation is matched by the setting's evaluationId plus non-blank shortCode and openCode,
    /// and the setting's classes must all exist in the evaluation's grouplist.
    /// ManageService.AssignStudentPaper supplies the code, msg, students and exam papers that are
    /// returned.
    /// </summary>
    [HttpPost("setting-evaluation-round")]
    [AuthToken(scopes: new[] { "admin", "teacher", "visitor" })]
    public IActionResult SettingEvaluationRound(JsonNode json)
    {
        // The whole body is deserialised, so fields such as activate and groupList come straight
        // from the request; shortCode and openCode are read separately below.
        var setting = json.ToObject<EvaluationRoundSetting>();
        if (setting != null)
        {
            var collectionEvaluation = _liteDBFactory.GetLiteDatabase("Master")
                .GetCollection<EvaluationClient>();
            string shortCode = $"{json["shortCode"]}";
            string openCode = $"{json["openCode"]}";
            var evaluationClient = collectionEvaluation.FindOne(x =>
                x.id.Equals(setting.evaluationId) && !string.IsNullOrWhiteSpace(x.shortCode) &&
                x.shortCode.Equals(shortCode) && !string.IsNullOrWhiteSpace(x.openCode) &&
                x.openCode.Equals(openCode));
            if (evaluationClient != null)
            {
                var roundSettings = _liteDBFactory.GetLiteDatabase("Master")
                    .GetCollection<EvaluationRoundSetting>()
                    .Find(x => x.evaluationId.Equals(evaluationClient.id));
                if (roundSettings != null && roundSettings.Count() > 0)
                {
                    var evaluationSettings = roundSettings.ToList();
                    foreach (var evaluationSetting in evaluationSettings)
                    {
                        // Every stored round setting of this evaluation is deactivated. This happens
                        // before the class check below, so it takes effect even when that check
                        // rejects the setting.
                        evaluationSetting.activate = 0;
                    }
                    _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<EvaluationRoundSetting>().Upsert(evaluationSettings);
                }

                // All is true for an empty groupList, so a setting without classes passes this
                // test as long as the evaluation's grouplist is not empty. Classes are compared by
                // id only.
                var flag = setting.groupList.All(x =>
                    evaluationClient.grouplist.Any(y =>
                        y.id == x.id));
                // An evaluation with an empty grouplist rejects every setting with code 3.
                if (flag && CollectionHelper.IsNotEmpty(evaluationClient.grouplist))
                {
                    // Sorting makes the id depend only on the set of classes, not their order.
                    // Example: classes c2 and c1 for evaluation E give ShaHashHelper.GetSHA1 of
                    // "E_c1c2", the same as c1 then c2, so saving the same classes again
                    // overwrites that setting through Upsert.
                    var ids = setting.groupList.Select(x => x.id).OrderBy(x => x);
                    setting.id = ShaHashHelper.GetSHA1($"{evaluationClient.id}_{string.Join("", ids)}");
                    // createTime is milliseconds since the Unix epoch and is one of the sort keys
                    // used by ListEvaluationRound.
                    setting.createTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    _liteDBFactory.GetLiteDatabase("Master").GetCollection<EvaluationRoundSetting>()
                        .Upsert(setting);

                    // The evaluation row is written back without any change made in this method.
                    _liteDBFactory.GetLiteDatabase("Master")
                        .GetCollection<EvaluationClient>().Upsert(evaluationClient);
                    // AssignStudentPaper receives the setting after its id and createTime have
                    // been set and it has been saved.
                    var (studentPapersInDb, membersInDb, resultsInDb, code, msg) =
                        ManageService.AssignStudentPaper(evaluationClient,
                            setting, _connectionService, _liteDBFactory, _logger);

                    return Ok(new
                    {
                        code = code, msg = msg,
                        setting = setting,
                        students = resultsInDb,
                        exams = studentPapersInDb
                    });
                }

                return Ok(new
                {
                    code = 3,
                    msg = $"开考名单不在当前评测中！"
                });
            }

            return Ok(new
            {
                code = 2,
                msg = $"未找到评测，请确认评测ID、提取码、开卷码是否正确！"
            });
        }

        return Ok(new
        {
            code = 1,
            msg = $"未完善设置信息！"
        });
    }

    /// <summary>
    /// Lists the evaluations owned by this server's school, newest stime first, each as a property
    /// dictionary without openCode. When the server device has no school id the list is empty.
    /// </summary>
    [HttpPost("list-local-evaluation")]
    [AuthToken(scopes: new[] { "admin", "teacher", "visitor" })]
    public IActionResult ListLocalEvaluation(JsonNode json)
    {
        // ?. and ?? turn a missing device, school or id into "", which counts as blank.
        if (!string.IsNullOrWhiteSpace(_connectionService.serverDevice?.school?.id ?? ""))
        {
            var schoolId = _connectionService.serverDevice.school.id ?? "";
            var evaluationClients = _liteDBFactory.GetLiteDatabase("Master")
                .GetCollection<EvaluationClient>().Find(x => x.ownerId.Equals(schoolId))
                .OrderByDescending(x => x.stime);
            if (evaluationClients != null)
            {
                // Select is lazy, so the reflection runs when the response is serialised; each
                // dictionary holds every public property except openCode.
                var evaluationInfos = evaluationClients.Select(client =>
                {
                    var properties = client.GetType().GetProperties();

                    // 剔除部分属性
                    var filteredProperties = new Dictionary<string, object>();
                    foreach (var property in properties)
                    {
                        if (!property.Name.Equals("openCode"))
                        {
                            filteredProperties[property.Name] = property.GetValue(client);
                        }
                    }

                    return filteredProperties;
                });
                return Ok(new { code = 200, data = evaluationInfos });
            }
            else
            {
                return Ok(new { code = 200, data = new List<EvaluationClient>() });
            }
        }

        return Ok(new { code = 200, data = new List<EvaluationClient>() });
    }
}
