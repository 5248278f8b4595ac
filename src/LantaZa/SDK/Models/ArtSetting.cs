/*
 * Music evaluation settings kept as an entity. ArtSetting inherits id, code, pk, ttl and _ts from
 * CosmosEntity. It groups dimensions, knowledge items, a quota tree, level value lists and a tree
 * of MusicZystd standards. MusicZystd and ArtQuota nest nodes of their own type, so code that
 * reads them must recurse to reach every node.
 */
using System.Collections.Generic;
using LantaZa.SDK.Models;
namespace LantaZa.SDK.Models
{
    /// <summary>
    /// Every list here except musicZystds starts empty. musicZystds has no initializer and stays
    /// null until it is assigned, so check it for null before iterating.
    /// </summary>
    public class ArtSetting: CosmosEntity
    {
        /// <summary>
        /// 各个地区/全国等级概览
        /// </summary>
        /// <value></value>
        public List<ArtDimension> dimensions {get;set;} = new();
        /// <summary>
        /// 音乐学科知识与技能等级指标
        /// </summary>
        /// <value></value>
        public List<ArtKnowledge> knowledges{get;set;} = new();
        /// <summary>
        /// 指标
        /// </summary>
        /// <value></value>
        public List<ArtQuota> quotas {get;set;} = new();
        /// <summary>
        /// 音乐学科评测等级的取值区间
        /// </summary>
        /// <value></value>
        public List<ReviewLevel> reviewLevel{get;set;} = new();
        
        /// <summary>
        /// 请参考 server.doc/AI设置.md
        /// </summary>
        /// <value></value>
        public List<MusicZystd> musicZystds{get;set;}
    }
    /// <summary>
    /// A node holds a percent, child nodes of the same type and its own points, which gives a tree
    /// of any depth; an empty child list marks a leaf.
    /// </summary>
    public class MusicZystd
    {
        public string code{get;set;}
        public string label {get;set;}
        public double percent{get;set;}
        public List<MusicZystd> child{get;set;} = new();
        public List<MusicZypoint> points{get;set;}= new();
    
    }
    public class MusicZypoint
    {
        public string code{get;set;}
        public string label {get;set;}
        /// <summary>
        /// The operand type and param type are plain strings, and nothing in these classes checks
        /// or interprets them against param or value.
        /// </summary>
        public string paramOperandType{get;set;}
        public string paramType{get;set;}
        public double param{get;set;}
        public double value{get;set;}
    }
    /// <summary>
    /// 音乐学科评测等级的取值区间
    /// </summary>
    public class ReviewLevel
    {
        public string code {get;set;}
        /// <summary>
        /// This list can hold any number of doubles, since no count is enforced here.
        /// </summary>
        public List<double> value {get;set;} = new List<double>();
    }
    /// <summary>
    /// 指标
    /// </summary>
    public class ArtQuota
    {
        /// <summary>
        /// Nesting comes from two sources, the children list and the pid/id pair, and nothing here
        /// keeps the two consistent with each other.
        /// </summary>
        public int level { get; set; }
        public string pid { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public double percent { get; set; }
        public int type { get; set; }
        public List<ArtQuota> children { get; set; } = new ();

    }
    /// <summary>
    /// 各个地区/全国等级概览
    /// </summary>
    public class Block
    {
        public string name { get; set; }
        public List<int> grades { get; set; } = new List<int>();
        public List<string> points { get; set; } = new List<string>();
        /// <summary>
        /// 自主编辑>新课标
        /// </summary>
        public int source { get; set; }

    }
    public class ArtDimension
    {
        /// <summary>
        /// 筛选条件：区分领域
        /// </summary>
        public string dimension { get; set; }
        /// <summary>
        /// 统计报表类型：学科一级指标的编码值
        /// </summary>
        public string subjectBind { get; set; }
        /// <summary>
        /// 统计报表类型：学科一级指标的显示值
        /// </summary>
        public string subject { get; set; }
        /// <summary>
        /// 关联的年级知识点包结构，可以为空
        /// </summary>
        public List<string> blocks { get; set; } = new();
        /// <summary>
        /// 学科专用层级描述，最多可以有4层
        /// </summary>
        public List<ArtDesc> descs { get; set; } = new();
        /// <summary>
        /// 提交类型：1-音频、2-图片、3-视频、4-文本
        /// </summary>
        public List<string> type { get; set; } = new();
    }

    public class CosmosEntity
    {
        public string id { get; set; }
        public string code { get; set; }
        public string pk { get; set; }
        /// <summary>
        /// ttl defaults to -1 rather than null, so it is set even when a caller never assigns it.
        /// </summary>
        public int? ttl { get; set; } = -1;
        /// <summary>
        /// _ts is nullable but starts at -1, so a null value only appears when it is set
        /// explicitly.
        /// </summary>
        public long? _ts { get; set; } = -1;
    }
}
