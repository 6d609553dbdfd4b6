/*
 * Drives TwilioPlugin through a WorkflowRuntime against one TwilioApi service that knows account
 * AC1 with token token, checking the designer's parameter list, the delivered message, credential
 * precedence and service errors surfacing as ApiException. All tests share the service's Messages
 * queue; xUnit runs a class's tests one after another, which the Last and Count checks rely on.
 */
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins;
using Stubs;
using Twilio.Exceptions;
using Xunit;

public class TwilioPluginTests
{
    // Started before the first test, as the stand-in must be before the first send.
    private static readonly TwilioApi Twilio;

    static TwilioPluginTests() => Twilio = new(new() { ["AC1"] = "token" });

    /// <summary>
    /// AddPlugin calls OnPluginAdd on the plug-in each time, before the action runs.
    /// </summary>
    private static void Send(TwilioPlugin plugin, Dictionary<string, string> step)
    {
        var runtime = new WorkflowRuntime();
        runtime.AddPlugin(plugin);
        runtime.ExecuteAction("TwilioSendMessage", new ProcessInstance(), step);
    }

    private static Dictionary<string, string> Step(string to = "+15550100") => new() { ["To"] = to, ["From"] = "+15550199", ["Message"] = "Hi" };

    [Fact]
    public void DesignerListsStepFieldsAndStoredCredentialsOnlyWhenShown()
    {
        var plugin = new TwilioPlugin { AccountSid = "AC1", AuthToken = "token" };
        var runtime = new WorkflowRuntime();
        runtime.AddPlugin(plugin);
        var step = runtime.GetActionParameters("TwilioSendMessage");
        Assert.Equal(new[] { "From:From:String", "To:To:String", "Message:Message:Text" }, step.Select(p => $"{p.Name}:{p.Title}:{p.Type}"));
        Assert.All(step, p => Assert.True(p.IsRequired));
        plugin.ShowSettingsParameters = true;
        // With ShowSettingsParameters on, the stored credentials come first, each with its stored
        // value as default.
        var shown = runtime.GetActionParameters("TwilioSendMessage").Take(2).Select(p => $"{p.Name}:{p.Title}:{p.DefaultValue}");
        Assert.Equal(new[] { "AccountSid:Account Sid:AC1", "AuthToken:Auth Token:token" }, shown);
        // With no stored credentials they are listed even without ShowSettingsParameters: three
        // step fields plus two.
        Assert.Equal(5, new TwilioPlugin().GetActionParameters("TwilioSendMessage").Count);
    }

    [Fact]
    public void SendsTheStepsMessageUnderTheStoredAccount()
    {
        Send(new TwilioPlugin { AccountSid = "AC1", AuthToken = "token" }, Step());
        Assert.Equal(new Message("AC1", "+15550199", "+15550100", "Hi"), Twilio.Messages.Last());
    }

    [Fact]
    public void StepCredentialsOverrideStoredOnesAndTheClientFollowsEachChange()
    {
        var plugin = new TwilioPlugin { AccountSid = "AC1", AuthToken = "wrong" };
        var step = Step("+15550111");
        step["AuthToken"] = "token";
        Send(plugin, step);
        Assert.Equal("+15550111", Twilio.Messages.Last().To);
        // This step carries no AuthToken, so the stored wrong token is sent and the service
        // answers 401 with Authenticate.
        Assert.Equal("Authenticate", Assert.Throws<ApiException>(() => Send(plugin, Step())).Message);
    }

    [Fact]
    public void AnEmptyRecipientReachesTheServiceAndItsErrorSurfaces()
    {
        var count = Twilio.Messages.Count;
        var error = Assert.Throws<ApiException>(() => Send(new TwilioPlugin { AccountSid = "AC1", AuthToken = "token" }, Step("")));
        Assert.Equal(21604, error.Code);
        // The empty To is not stopped locally; the service's 21604 arrives as the exception's Code
        // and nothing is queued.
        Assert.Equal(count, Twilio.Messages.Count);
    }
}
