// Stand-in for the Askia survey engine: a survey read from the XML task file that the CCA server sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AskiaCore
{
    public enum QuestionType
    {
        Chapter,
        Single,
        Multiple,
        Numeric,
        Open,
        Date
    }

    public interface IContext
    {
        int LanguageId { get; set; }
    }

    public interface IResponse
    {
        int Id { get; }
        IDictionary<int, string> Captions { get; }
        string GetCaption(IContext context);
    }

    public interface IQuestion : IResponse
    {
        int ParentId { get; }
        string Shortcut { get; }
        QuestionType Type { get; }
        bool AlwaysLinkExclusiveResponses { get; }
        int RotationSeed { get; }
        IEnumerable<IResponse> Responses { get; }
    }

    public interface IRevision
    {
        int Id { get; }
        DateTime UpdatedAt { get; }
    }

    public interface IResource
    {
        int Id { get; }
        string Name { get; }
        uint GetChecksum();
        bool Extract(string directory);
    }

    public interface ISurvey
    {
        long Id { get; }
        string Name { get; }
        int DefaultLanguageId { get; }
        IEnumerable<IQuestion> Questions { get; }
        IEnumerable<IResource> Resources { get; }
        IEnumerable<IRevision> Revisions { get; }
        bool SaveToXML(ref string xml);
    }

    public static class ContextFactory
    {
        public static IContext Create()
        {
            return new Context();
        }

        private class Context : IContext
        {
            public int LanguageId { get; set; }
        }
    }

    public static class SurveyFactory
    {
        public static ISurvey Load(XElement survey)
        {
            return new Survey(survey);
        }

        public static IQuestion LoadQuestion(string xml)
        {
            return new Question(XElement.Parse(xml), 0);
        }

        private class Response : IResponse
        {
            private readonly int _defaultLanguageId;

            public Response(XElement element, int defaultLanguageId)
            {
                _defaultLanguageId = defaultLanguageId;
                Id = (int)element.Attribute("Id");
                Captions = element.Elements("Caption").ToDictionary(c => (int)c.Attribute("Lang"), c => c.Value);
            }

            public int Id { get; }
            public IDictionary<int, string> Captions { get; }

            public string GetCaption(IContext context)
            {
                string caption;
                if (Captions.TryGetValue(context.LanguageId, out caption) || Captions.TryGetValue(_defaultLanguageId, out caption))
                    return caption;
                return Captions.Values.FirstOrDefault();
            }
        }

        private class Question : Response, IQuestion
        {
            public Question(XElement element, int defaultLanguageId) : base(element, defaultLanguageId)
            {
                ParentId = (int?)element.Attribute("ParentId") ?? 0;
                Shortcut = (string)element.Attribute("Shortcut");
                Type = (QuestionType)Enum.Parse(typeof(QuestionType), (string)element.Attribute("Type") ?? "Open", true);
                AlwaysLinkExclusiveResponses = (bool?)element.Attribute("AlwaysLinkExclusiveResponses") ?? false;
                RotationSeed = (int?)element.Attribute("RotationSeed") ?? 0;
                Responses = element.Elements("Response").Select(r => new Response(r, defaultLanguageId)).ToList();
            }

            public int ParentId { get; }
            public string Shortcut { get; }
            public QuestionType Type { get; }
            public bool AlwaysLinkExclusiveResponses { get; }
            public int RotationSeed { get; }
            public IEnumerable<IResponse> Responses { get; }
        }

        private class Revision : IRevision
        {
            public int Id { get; set; }
            public DateTime UpdatedAt { get; set; }
        }

        private class Resource : IResource
        {
            private readonly byte[] _data;

            public Resource(XElement element)
            {
                Id = (int)element.Attribute("Id");
                Name = (string)element.Attribute("Name");
                _data = Convert.FromBase64String(element.Value.Trim());
            }

            public int Id { get; }
            public string Name { get; }

            public uint GetChecksum()
            {
                return new ContactCenter.Crc32().ComputeHash(_data);
            }

            public bool Extract(string directory)
            {
                try
                {
                    File.WriteAllBytes(directory + "\\" + Name, _data);
                    return true;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }

        private class Survey : ISurvey
        {
            private readonly XElement _element;

            public Survey(XElement element)
            {
                _element = element;
                Id = (long)element.Attribute("Id");
                Name = (string)element.Attribute("Name");
                DefaultLanguageId = (int?)element.Attribute("DefaultLanguageId") ?? 0;
                Questions = element.Elements("Question").Select(q => new Question(q, DefaultLanguageId)).ToList();
                Resources = element.Elements("Resource").Select(r => new Resource(r)).ToList();
                Revisions = element.Elements("Revision").Select(r => new Revision { Id = (int)r.Attribute("Id"), UpdatedAt = (DateTime)r.Attribute("UpdatedAt") }).ToList();
            }

            public long Id { get; }
            public string Name { get; }
            public int DefaultLanguageId { get; }
            public IEnumerable<IQuestion> Questions { get; }
            public IEnumerable<IResource> Resources { get; }
            public IEnumerable<IRevision> Revisions { get; }

            public bool SaveToXML(ref string xml)
            {
                xml = new XDocument(_element).ToString();
                return true;
            }
        }
    }
}
