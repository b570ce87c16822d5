/*
 * Bundles ten lists of model objects, one per object kind, into a single EventArgs so one event
 * can deliver them together. The constructor stores each given list reference as is, without
 * copying or null checks.
 */
using ContactCenter.Models.CcaObject;
using System;
using System.Collections.Generic;

namespace CcaAPI.Helpers
{
    public class ObjectsEventArgs : EventArgs
    {
        public List<Agent> Agents { get; set; }
        public List<SurveyTask> Surveys { get; set; }
        public List<VBScriptTask> VBScripts { get; set; }
        public List<CTScriptTask> CTScripts { get; set; }
        public List<WebConnection> WebConnections { get; set; }
        public List<OutboundGroup> OutboundGroups { get; set; }
        public List<Location> Locations { get; set; }
        /// <summary>
        /// The inner List takes no type argument, so it names a non-generic model type, not the
        /// generic collection.
        /// </summary>
        public List<List> Lists { get; set; }
        public List<SpeechJobLink> SpeechJobLinks { get; set; }
        public List<SpeechJob> SpeechJobs { get; set; }

        /// <summary>
        /// Every parameter has a distinct element type, so swapped arguments fail to compile.
        /// </summary>
        public ObjectsEventArgs(List<Agent> agents, List<SurveyTask> surveys, List<VBScriptTask> vbscripts, List<CTScriptTask> ctscripts,
            List<WebConnection> webconnections, List<OutboundGroup> outboundgroups, List<Location> locations, List<List> lists, List<SpeechJobLink> speechjoblinks,
            List<SpeechJob> speechjobs)
        {
            Agents = agents;
            Surveys = surveys;
            VBScripts = vbscripts;
            CTScripts = ctscripts;
            WebConnections = webconnections;
            OutboundGroups = outboundgroups;
            Locations = locations;
            Lists = lists;
            SpeechJobLinks = speechjoblinks;
            SpeechJobs = speechjobs;
        }       
    }
}
