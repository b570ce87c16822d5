// Stand-in for the maker's ContactCenter library: what a supervisor's restriction allows (XML format in stubs/README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ContactCenter.Models.CcaObject.Enums;

namespace ContactCenter.Models.Supervisor
{
    public class SupervisorRestriction
    {
        public enum Option
        {
            View,
            Edit,
            ViewInterviewData,
            ViewAnonymizedInterviewData,
            UpdateInterviews,
            DeleteInterviews,
            UpdateTask
        }

        public enum GeneralOption
        {
            DirectAccessData,
            ChangeLoggingSettings,
            DeleteRecordings,
            EditAuthenticationTokens,
            GeneralChanges,
            ViewEditDatabaseConnectionConfigurations,
            ViewEditModules,
            StopAnyReport,
            ViewAlarms,
            ViewAuthenticationTokens,
            ViewRecodings,
            ViewLiveCalls,
            ViewLogging,
            ViewWebConnections
        }

        public enum Environment
        {
            Cati,
            Face,
            Web,
            Inbound,
            Email
        }

        public delegate bool GetRelatedObjectCallback(short sSourceObjectType, long lSourceObjectId, short sTargetObjectType, ref long lTargetObjectId);

        private readonly List<XElement> _defaults;
        private readonly List<XElement> _objects;
        private readonly HashSet<string> _environments;
        private GetRelatedObjectCallback _getRelatedObject;

        public SupervisorRestriction(byte[] xml)
        {
            XElement root;
            using (MemoryStream ms = new MemoryStream(xml))
                root = XElement.Load(ms);
            _defaults = root.Elements("Default").ToList();
            _objects = root.Elements("Object").ToList();
            _environments = new HashSet<string>(root.Elements("Environment").Where(e => (bool?)e.Attribute("Enabled") == true).Select(e => (string)e.Attribute("Name")));
        }

        public void SetGetRelatedObjectCallback(GetRelatedObjectCallback callback)
        {
            _getRelatedObject = callback;
        }

        /// <summary>
        /// A rule for the object itself decides first, then a rule for an object it is related to (in rule order),
        /// then the default of its type; nothing found denies.
        /// </summary>
        public bool IsAllow(Option option, CcaObjectType objectType, long id)
        {
            string name = option.ToString();
            List<XElement> rules = _objects.Where(o => IsType(o, objectType) && o.Attribute(name) != null).ToList();
            XElement own = rules.FirstOrDefault(o => o.Attribute("Via") == null && (long)o.Attribute("Id") == id);
            if (own != null)
                return (bool)own.Attribute(name);
            foreach (XElement rule in rules.Where(o => o.Attribute("Via") != null))
            {
                long related = 0;
                if (_getRelatedObject != null && Enum.TryParse((string)rule.Attribute("Via"), out CcaObjectType via)
                    && _getRelatedObject((short)objectType, id, (short)via, ref related) && related == (long)rule.Attribute("Id"))
                    return (bool)rule.Attribute(name);
            }
            return Default(objectType, name);
        }

        public bool IsAllowNew(CcaObjectType objectType)
        {
            return Default(objectType, "New");
        }

        public bool IsAllowDelete(CcaObjectType objectType)
        {
            return Default(objectType, "Delete");
        }

        public bool IsAllowViewDefault(CcaObjectType objectType)
        {
            return Default(objectType, Option.View.ToString());
        }

        public bool IsAllowEditDefault(CcaObjectType objectType)
        {
            return Default(objectType, Option.Edit.ToString());
        }

        public bool IsEnableEnvironment(Environment environment)
        {
            return _environments.Contains(environment.ToString());
        }

        private bool Default(CcaObjectType objectType, string name)
        {
            XElement type = _defaults.FirstOrDefault(t => IsType(t, objectType) && t.Attribute(name) != null);
            return type != null && (bool)type.Attribute(name);
        }

        private static bool IsType(XElement e, CcaObjectType objectType)
        {
            return Enum.TryParse((string)e.Attribute("Type"), out CcaObjectType t) && t == objectType;
        }
    }
}
