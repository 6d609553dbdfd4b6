/*
 * Sends an SMS through Twilio as a workflow action. The constructor fills the base class's action
 * and format tables, and only TwilioSendMessage is registered. When the action runs, it reads the
 * credentials, phone numbers and message body from the call's parameters or the plugin's settings.
 * It re-initialises the Twilio client only when the credentials differ from the last ones used,
 * then creates the message. FormatTwilioSendMessage describes the parameters the action accepts.
 */
using System;
using System.Collections.Generic;
using Twilio;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;
using System.Linq;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Helpers;

namespace RenvoVio.Workflow.Plugins
{
    /// <summary>
    /// These values are the keys for the base class's synchronous action table, and
    /// TwilioSendMessage is the only one given a handler and a format.
    /// </summary>
    public enum ActionsTwilioPlugin
    {
        NotCorrect,
        TwilioSendMessage
    }

    public enum ActionsAsyncTwilioPlugin
    {
        NotCorrect
    }

    public enum ConditionsTwilioPlugin
    {
        NotCorrect
    }

    public enum ConditionsAsyncTwilioPlugin
    {
        NotCorrect
    }

    /// <summary>
    /// Every value except NotCorrect is used twice: as a settings key and as the name of a
    /// parameter in the send action and its format.
    /// </summary>
    public enum ParametersTwilioPlugin
    {
        NotCorrect,
        AccountSid,
        AuthToken,
        From,
        To,
        Message
    }

    /// <summary>
    /// The four enum type arguments fix the key types for the synchronous and asynchronous action
    /// and condition tables.
    /// </summary>
    public class TwilioPlugin : WorkflowPlugin<ActionsTwilioPlugin, ActionsAsyncTwilioPlugin, ConditionsTwilioPlugin, ConditionsAsyncTwilioPlugin>
    {
        public override string Name { get; protected set; } = "TwilioPlugin";

        public TwilioPlugin()
        {
            // These calls are virtual, so a subclass override runs here before the subclass's own
            // constructor body has run.
            InitialActions();
            InitialActionsAsync();
            InitialConditions();
            InitialConditionsAsync();
            InitialFormatsActions();
            InitialFormatsActionsAsync();
            InitialFormatsConditions();
            InitialFormatsConditionsAsync();
        }

        /// <summary>
        /// The getter and setter read and write the plugin setting stored under the AccountSid key.
        /// </summary>
        public string AccountSid
        {
            get { return SettingValue(ParametersTwilioPlugin.AccountSid); }
            set { SetSettingNewValue(ParametersTwilioPlugin.AccountSid, value); }
        }

        public string AuthToken
        {
            get { return SettingValue(ParametersTwilioPlugin.AuthToken); }
            set { SetSettingNewValue(ParametersTwilioPlugin.AuthToken, value); }
        }

        /// <summary>
        /// These hold the credentials last passed to TwilioClient.Init. They start null, so the
        /// first send always initialises the client, even when both credentials are empty strings.
        /// </summary>
        private string OldAccountSid;
        private string OldAuthToken;

        protected virtual void InitialActions()
        {
            Actions.Add(ActionsTwilioPlugin.TwilioSendMessage, ActionTwilioSendMessage);
        }

        protected virtual void InitialActionsAsync()
        {

        }

        public virtual void ActionTwilioSendMessage(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters)
        {
            var accountSid = GetParameterOrFromSettingsOrDefault(parameters, ParametersTwilioPlugin.AccountSid, string.Empty);
            var authToken = GetParameterOrFromSettingsOrDefault(parameters, ParametersTwilioPlugin.AuthToken, string.Empty);

            // TwilioClient.Init sets static, process-wide client state in the Twilio library. This
            // check skips re-initialising when consecutive sends use the same credentials, but a
            // change by any caller replaces the client for everyone.
            if (accountSid != OldAccountSid || authToken != OldAuthToken)
            {
                TwilioClient.Init(accountSid, authToken);
                OldAccountSid = accountSid;
                OldAuthToken = authToken;
            }

            // An empty string is used when a value is found neither in the parameters nor in the
            // settings.
            var to = GetParameterOrFromSettingsOrDefault(parameters, ParametersTwilioPlugin.To, string.Empty);
            var from = GetParameterOrFromSettingsOrDefault(parameters, ParametersTwilioPlugin.From, string.Empty);
            var message = GetParameterOrFromSettingsOrDefault(parameters, ParametersTwilioPlugin.Message, string.Empty);

            // This is a blocking call to the Twilio REST API, and errors it raises propagate out
            // of the action unhandled.
            MessageResource.Create(
                to: new PhoneNumber(to),
                from: new PhoneNumber(from),
                body: message);
        }

        protected virtual void InitialConditions()
        {

        }

        protected virtual void InitialConditionsAsync()
        {

        }

        protected virtual void InitialFormatsActions()
        {
            ActionsFormats.Add(ActionsTwilioPlugin.TwilioSendMessage, FormatTwilioSendMessage);
        }

        protected virtual void InitialFormatsActionsAsync()
        {

        }

        protected virtual void InitialFormatsConditions()
        {

        }

        protected virtual void InitialFormatsConditionsAsync()
        {

        }

        public virtual List<CodeActionParameterDefinition> FormatTwilioSendMessage()
        {
            var formats = new List<CodeActionParameterDefinition>();

            // Whether each credential field is added is decided by a base-class check keyed on
            // that setting. When it is added, its default is the current setting value.
            IfSettingNotSetOrShowSettingsParameters(() => formats.Add(new CodeActionParameterDefinition
            {
                Type = ParameterType.String,
                Name = HelperEnum.Name(ParametersTwilioPlugin.AccountSid),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.Name(ParametersTwilioPlugin.AccountSid)),
                IsRequired = true,
                DefaultValue = SettingValue(ParametersTwilioPlugin.AccountSid)
            }), ParametersTwilioPlugin.AccountSid);

            IfSettingNotSetOrShowSettingsParameters(() => formats.Add(new CodeActionParameterDefinition
            {
                Type = ParameterType.String,
                Name = HelperEnum.Name(ParametersTwilioPlugin.AuthToken),
                Title = HelperParser.CamelCasingToPhrase(HelperEnum.Name(ParametersTwilioPlugin.AuthToken)),
                IsRequired = true,
                DefaultValue = SettingValue(ParametersTwilioPlugin.AuthToken)
            }), ParametersTwilioPlugin.AuthToken);

            // From, To and Message are always listed. Message uses the Text type, while the other
            // two use String.
            formats.AddRange(new []
            {
                new CodeActionParameterDefinition
                {
                    Type = ParameterType.String,
                    Name = HelperEnum.Name(ParametersTwilioPlugin.From),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.Name(ParametersTwilioPlugin.From)),
                    IsRequired = true
                },

                new CodeActionParameterDefinition
                {
                    Type = ParameterType.String,
                    Name = HelperEnum.Name(ParametersTwilioPlugin.To),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.Name(ParametersTwilioPlugin.To)),
                    IsRequired = true
                },

                new CodeActionParameterDefinition
                {
                    Type = ParameterType.Text,
                    Name = HelperEnum.Name(ParametersTwilioPlugin.Message),
                    Title = HelperParser.CamelCasingToPhrase(HelperEnum.Name(ParametersTwilioPlugin.Message)),
                    IsRequired = true
                }
            });

            return formats;
        }

        /// <summary>
        /// Adding or removing the plugin needs no setup or teardown here, because the Twilio client
        /// is initialised lazily on the first send.
        /// </summary>
        public override void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {

        }

        public override void OnPluginRemove(WorkflowRuntime runtime)
        {

        }
    }
}
