/*
 * Builds a flat, serializable snapshot of a survey task's quota tree and defines the related quota
 * data contracts. The Quota constructor walks the descendants of the tree's root and links each
 * node to its parent by token. It resolves node names in the context language from the survey's
 * questions and responses. The remaining classes and enums carry node value edits, locks,
 * validation issues, contact modes, and availability or allocation counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using AskiaCore;
using ContactCenter.Models.Quota;

namespace CcaAPI.Models
{
    /// <summary>
    /// The quota tree of a survey task, flattened in tree order, with captions in one language.
    /// </summary>
    [DataContract]
    public class Quota
    {
        public Quota(QuotaTree tree, IContext context)
        {
            // SurveyId and LanguageId record which survey, and which language, the names in Nodes
            // belong to.
            SurveyId = tree.Survey.Id;
            LanguageId = context.LanguageId;
            Nodes = tree.Root.Descendants().Select(node =>
            {
                // When QuestionNode() returns null, the lifted comparison is false for every
                // question, so question stays null and Name falls back as described below.
                IQuestion question = tree.Survey.Questions.FirstOrDefault(q => q.Id == node.QuestionNode()?.QuestionId);
                // Name depends on Type. A question node takes the question's caption in the
                // context language, or its shortcut when the caption is null. A response node
                // takes its response's caption, or null when the question or the response is not
                // found. Any other node keeps its own name.
                return new QuotaNode
                {
                    Token = node.Token,
                    ParentToken = node.Parent.Token,
                    Type = node.Type,
                    Name = node.Type == QuotaNodeType.Question ? question?.GetCaption(context) ?? question?.Shortcut
                        : node.Type == QuotaNodeType.Response ? question?.Responses.FirstOrDefault(r => r.Id == node.ResponseId)?.GetCaption(context) : node.Name,
                    QuestionId = node.QuestionId,
                    ResponseId = node.ResponseId,
                    Minimum = node.Minimum,
                    Maximum = node.Maximum,
                    Target = node.Target,
                    Observed = node.Observed
                };
            }).ToList();
        }

        [DataMember]
        public long SurveyId { get; set; }

        [DataMember]
        public int LanguageId { get; set; }

        [DataMember]
        public List<QuotaNode> Nodes { get; set; }
    }

    [DataContract]
    public class QuotaNode
    {
        [DataMember]
        public int Token { get; set; }

        /// <summary>
        /// ParentToken holds the parent's Token, so a client can rebuild the tree from the flat
        /// list by matching ParentToken to Token.
        /// </summary>
        [DataMember]
        public int ParentToken { get; set; }

        [DataMember]
        public QuotaNodeType Type { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int QuestionId { get; set; }

        [DataMember]
        public int ResponseId { get; set; }

        /// <summary>
        /// Minimum and Maximum are doubles, while Target and Observed are whole-number counts.
        /// </summary>
        [DataMember]
        public double Minimum { get; set; }

        [DataMember]
        public double Maximum { get; set; }

        [DataMember]
        public int? Target { get; set; }

        [DataMember]
        public int Observed { get; set; }
    }

    [DataContract]
    public class QuotaValues
    {
        [DataMember]
        public int Token { get; set; }

        [DataMember]
        public int? Target { get; set; }

        [DataMember]
        public double? Minimum { get; set; }

        [DataMember]
        public double? Maximum { get; set; }
    }

    [DataContract]
    public class QuotaLock
    {
        [DataMember]
        public long TaskId { get; set; }

        [DataMember]
        public long UserId { get; set; }

        [DataMember]
        public DateTime LockedAt { get; set; }
    }

    public enum QuotaIssueType
    {
        RangeMinimumAboveMaximum,
        ChildrenTargetsExceedParent
    }

    [DataContract]
    public class QuotaIssue
    {
        [DataMember]
        public QuotaIssueType Type { get; set; }

        [DataMember]
        public string Message { get; set; }
    }

    public enum ContactMode
    {
        Cati,
        Web,
        Face
    }

    /// <summary>
    /// Contacts of a list in a quota node, those still callable, and the completes the node still needs.
    /// </summary>
    [DataContract]
    public class QuotaAvailabilityDetails
    {
        [DataMember]
        public int Total { get; set; }

        [DataMember]
        public int Available { get; set; }

        [DataMember]
        public int? Needed { get; set; }
    }

    [DataContract]
    public class QuotaAllocationObject
    {
        [DataMember]
        public int Target { get; set; }

        [DataMember]
        public int Observed { get; set; }
    }
}
