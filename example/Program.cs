// The engine's part: usage: ActionName [Name=value ...]
using System;
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins;
using Stubs;

// Runs the action named by the first argument against the local TwilioApi service, printing its
// parameters, any failure as an error line, then every message the service accepted.
var twilio = new TwilioApi(new Dictionary<string, string> { ["AC0123456789"] = "secret" });
var runtime = new WorkflowRuntime();
runtime.AddPlugin(new TwilioPlugin { AccountSid = "AC0123456789", AuthToken = "secret" });
try
{
    foreach (var p in runtime.GetActionParameters(args[0]))
        Console.WriteLine($"{p.Name} \"{p.Title}\" {p.Type} required={p.IsRequired} default={p.DefaultValue}");
    // Arguments split at the first '=' only, so Message=a=b gives the value a=b; an argument
    // without '=' or a repeated name throws, and the catch below prints it.
    runtime.ExecuteAction(args[0], new ProcessInstance(), args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]));
}
catch (Exception e)
{
    Console.WriteLine("error: " + e.Message);
}
foreach (var m in twilio.Messages)
    Console.WriteLine($"sent: {m}");
