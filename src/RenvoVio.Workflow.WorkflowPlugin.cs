/*
 * Base for a plug-in whose actions are the members of an enum: subclasses fill Actions with
 * handlers and ActionsFormats with parameter-list builders, and the runtime reaches both through
 * the member's name. Settings are strings keyed by member name, and a step's parameters fall back
 * to them, then to a default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    /// <summary>Base of a plug-in. Actions and settings go by the names of their enum members.</summary>
    public abstract class WorkflowPlugin<TActions, TActionsAsync, TConditions, TConditionsAsync> : IWorkflowPlugin
        where TActions : struct, Enum
    {
        public abstract string Name { get; protected set; }

        /// <summary>Lists the stored settings among an action's parameters too; set by the engine.</summary>
        public bool ShowSettingsParameters { get; set; }

        protected Dictionary<TActions, Action<ProcessInstance, WorkflowRuntime, Dictionary<string, string>>> Actions { get; } = new();

        protected Dictionary<TActions, Func<List<CodeActionParameterDefinition>>> ActionsFormats { get; } = new();

        /// <summary>
        /// Keyed by member name alone, so same-named members of different enums share one entry; a
        /// missing key reads as null in SettingValue, which IsSet treats like an empty string.
        /// </summary>
        private readonly Dictionary<string, string> settings = new();

        public IEnumerable<string> ActionNames => Actions.Keys.Select(a => HelperEnum.Name(a));

        /// <summary>
        /// Enum.Parse is case-sensitive and throws on an unknown name; a member with no registered
        /// handler throws from the dictionary lookup instead.
        /// </summary>
        public void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters) =>
            Actions[Enum.Parse<TActions>(name)](processInstance, runtime, parameters);

        /// <summary>
        /// The builder runs on each call, so the list follows the current settings and
        /// ShowSettingsParameters; an action without a builder gets an empty list.
        /// </summary>
        public List<CodeActionParameterDefinition> GetActionParameters(string name) =>
            ActionsFormats.TryGetValue(Enum.Parse<TActions>(name), out var format) ? format() : new List<CodeActionParameterDefinition>();

        protected string SettingValue(Enum setting) => settings.GetValueOrDefault(HelperEnum.Name(setting));

        protected void SetSettingNewValue(Enum setting, string value) => settings[HelperEnum.Name(setting)] = value;

        protected string GetParameterOrFromSettingsOrDefault(Dictionary<string, string> parameters, Enum parameter, string defaultValue)
        {
            // Precedence is a non-empty step value, then a non-empty setting, then defaultValue:
            // with AuthToken empty in the step and stored as token, the result is token.
            if (parameters.TryGetValue(HelperEnum.Name(parameter), out var value) && !string.IsNullOrEmpty(value))
                return value;
            return IsSet(parameter) ? SettingValue(parameter) : defaultValue;
        }

        protected void IfSettingNotSetOrShowSettingsParameters(Action action, Enum setting)
        {
            if (!IsSet(setting) || ShowSettingsParameters)
                action();
        }

        private bool IsSet(Enum setting) => !string.IsNullOrEmpty(SettingValue(setting));

        public abstract void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null);

        public abstract void OnPluginRemove(WorkflowRuntime runtime);
    }
}
