// Stand-in for the workflow engine that hosts the plug-in (RenvoVio.Workflow.Core): only what the plug-in and
// the example call, not the engine itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Model
{
    public class ProcessInstance { }

    public enum ParameterType { String, Text }

    public class CodeActionParameterDefinition
    {
        public ParameterType Type { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public bool IsRequired { get; set; }
        public string DefaultValue { get; set; }
    }
}

namespace RenvoVio.Workflow.Core.Helpers
{
    public static class HelperEnum
    {
        public static string Name(Enum value) => Enum.GetName(value.GetType(), value);
    }

    public static class HelperParser
    {
        public static string CamelCasingToPhrase(string text) => Regex.Replace(text, "(?<=.)(?=[A-Z])", " ");
    }
}

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>What the runtime needs of a plug-in.</summary>
    public interface IWorkflowPlugin
    {
        IEnumerable<string> ActionNames { get; }
        void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null);
        void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters);
        List<CodeActionParameterDefinition> GetActionParameters(string name);
    }

    public class WorkflowRuntime
    {
        private readonly List<IWorkflowPlugin> plugins = new();

        public void AddPlugin(IWorkflowPlugin plugin)
        {
            plugins.Add(plugin);
            plugin.OnPluginAdd(this);
        }

        public void ExecuteAction(string name, ProcessInstance processInstance, Dictionary<string, string> parameters) =>
            PluginOf(name).ExecuteAction(name, processInstance, this, parameters);

        public List<CodeActionParameterDefinition> GetActionParameters(string name) => PluginOf(name).GetActionParameters(name);

        private IWorkflowPlugin PluginOf(string action) => plugins.FirstOrDefault(p => p.ActionNames.Contains(action))
            ?? throw new InvalidOperationException($"Action '{action}' is not registered by any plug-in");
    }
}
