using System;
using System.Collections;
using System.IO;
using System.Threading;
using CyneRa.AwnCore;
using CyneRa.Identifiers;
using CyneRa.Writers;

namespace AwnClient.Net.Specifications
{
    /// <summary>
    /// Configuration of a client and its rules, one rule per service. The configuration file
    /// holds "key=value" lines ('#' starts a comment): DLoc=station, TempDir=directory and
    /// Rule=DId;expression type;header DId for each service.
    /// </summary>
    internal class ClientConfiguration
    {
        private readonly ArrayList rules = new ArrayList();
        private string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AwnClient.cfg");
        private string license = string.Empty;
        private string tempDir = Path.GetTempPath();
        private bool useAwnMemoryObjects;

        internal string DLoc { get; private set; } = Environment.MachineName;

        internal string GetConfigFile() { return configFile; }

        internal void SetConfigFile(string value) { configFile = value; }

        internal string WriteSetter() { return license; }

        internal void InstantiateSetter(string value) { license = value; }

        internal string GetTempDir() { return tempDir; }

        internal void SetTempDir(string value) { tempDir = value; }

        internal bool GetUseAwnMemoryObjects() { return useAwnMemoryObjects; }

        internal void SetUseAwnMemoryObjects(bool value) { useAwnMemoryObjects = value; }

        /// <summary>The rules in the order of the configuration file.</summary>
        internal ArrayList GetRules() { return rules; }

        /// <summary>The rule of the service with this DId, or null.</summary>
        internal Rule FindRule(string key)
        {
            foreach (Rule rule in rules)
            {
                if (rule.Service.DId == key)
                    return rule;
            }
            return null;
        }

        /// <summary>The DId of the first other rule registered for the key (its header DId is the key).</summary>
        internal string FindFollowUpDId(string key)
        {
            foreach (Rule rule in rules)
            {
                if (rule.Service.Header.DId == key && rule.Service.DId != key)
                    return rule.Service.DId;
            }
            return string.Empty;
        }

        /// <summary>The other rule that the rule's header DId names, or null.</summary>
        internal Rule FindFollowUpRule(Rule rule)
        {
            Rule next = FindRule(rule.Service.Header.DId);
            return next == rule ? null : next;
        }

        /// <summary>The DId of the rule whose service the order client connects with: the first one.</summary>
        internal string GetFirstRuleDId()
        {
            return rules.Count > 0 ? ((Rule)rules[0]).Service.DId : string.Empty;
        }

        /// <summary>Prepares the rule's service for use and yields it.</summary>
        internal AwnService PrepareService(Rule rule, AwnRepeat repeat)
        {
            VerifySetter(rule, repeat);
            return rule.Service;
        }

        internal void VerifySetter(Rule rule, AwnRepeat repeat)
        {
            rule.Service.Repeat = repeat;
            rule.Service.License = license;
            rule.Service.TempDir = tempDir;
        }

        /// <summary>
        /// Reads the configuration file and creates each rule with its service. A missing file is an
        /// error only when required; otherwise there are no rules.
        /// </summary>
        internal void LoadConfig(bool required, SynchronizationContext context)
        {
            ClearRules();
            if (!required && !File.Exists(configFile))
                return;
            foreach (string line in File.ReadAllLines(configFile))
            {
                string text = line.Trim();
                int eq = text.IndexOf('=');
                if (text.Length == 0 || text[0] == '#' || eq < 0)
                    continue;
                string key = text.Substring(0, eq).Trim();
                string value = text.Substring(eq + 1).Trim();
                if (key == "DLoc")
                {
                    DLoc = value;
                }
                else if (key == "TempDir")
                {
                    tempDir = value;
                }
                else if (key == "Rule")
                {
                    string[] parts = value.Split(';');
                    AwnService service = new AwnService { DId = parts[0].Trim(), DLoc = DLoc, SynchronizationContext = context };
                    service.Header.DId = parts.Length > 2 ? parts[2].Trim() : string.Empty;
                    InternalExpressionType type = parts.Length > 1 ? (InternalExpressionType)Enum.Parse(typeof(InternalExpressionType), parts[1].Trim()) : default(InternalExpressionType);
                    rules.Add(new Rule(service, type));
                }
            }
        }

        /// <summary>Releases the rules and their services.</summary>
        internal void ClearRules()
        {
            foreach (Rule rule in rules)
                rule.Dispose();
            rules.Clear();
        }
    }
}
