// A plain stand-in for ZalnoNo.exe, the app that SelriTo hosts: another program, which can't be had here.
// Started as SelriTo starts it, it waits for the event named by --zalnono-service-stop-event and exits 0 once
// that is set; with no such event to open it exits 1 at once.
const string StopEventOption = "--zalnono-service-stop-event=";

var name = args.FirstOrDefault(argument => argument.StartsWith(StopEventOption, StringComparison.Ordinal))?[StopEventOption.Length..];
if (name is null || !EventWaitHandle.TryOpenExisting(name, out var stop))
{
    return 1;
}

using (stop)
{
    stop.WaitOne();
}

return 0;
