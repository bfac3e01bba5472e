/*
 * Checks the client's connection rules, crash reports, system-line test and start-menu uninstall
 * by calling the client's static helpers directly, with no server. The start-menu test relies on
 * Home.Own having pointed HOME at a temporary folder for this process.
 */
using Solreren.Client;
using Solreren.Client.Screens;
using Solreren.Protocol;

namespace Solreren.Tests;

/// The rules the client's door rests on, each through the client's own code.
public class ClientRulesTests
{
    [Fact]
    public void AnAddressIsReadInTheFormsAPlayerTypes()
    {
        // A bare host:port becomes ws with the port kept, but port 443 becomes wss with the port
        // dropped. An https address maps to wss, an http one to ws with its port, and a full ws or
        // wss address comes back unchanged.
        Assert.Equal("ws://localhost:5080/game/ws", Connection.Url("localhost:5080"));
        Assert.Equal("wss://realm.example/game/ws", Connection.Url("realm.example:443"));
        Assert.Equal("wss://realm.example/game/ws", Connection.Url("https://realm.example/"));
        Assert.Equal("ws://10.0.0.2:80/game/ws", Connection.Url("http://10.0.0.2:80"));
        Assert.Equal("wss://h/x", Connection.Url("wss://h/x"));
    }

    [Fact]
    public void OnlyANearbyHostMayBeReachedInTheClear()
    {
        foreach (var near in new[] { "localhost", "box.local", "127.0.0.1", "[::1]", "10.1.2.3", "172.20.0.1", "192.168.1.9", "fd00::1" })
            Assert.True(Connection.Nearby(near), near);
        foreach (var far in new[] { "realm.example", "8.8.8.8", "172.32.0.1", "2001:db8::1" })
            Assert.False(Connection.Nearby(far), far);
    }

    [Fact]
    public async Task ACleartextFarServerIsRefusedBeforeConnecting()
    {
        // Port 80 to a host that is not nearby means no encryption, so OpenAsync must throw, and
        // the message must give that reason.
        var ex = await Assert.ThrowsAsync<IOException>(() => Connection.OpenAsync("realm.example:80"));
        Assert.Contains("without encryption", ex.Message);
    }

    [Fact]
    public void AReportIsWrittenSentOnceAndRemovedWhenTaken()
    {
        Exception boom;
        try { throw new InvalidOperationException("boom"); } catch (Exception e) { boom = e; }
        // Write returns the report's file name relative to Diag.Folder, which is how the last
        // assertion finds it.
        string file = Diag.Write("error", boom, null, "a test")!;
        Assert.NotNull(file);
        Assert.Null(Diag.Write("error", boom, null, "a test"));         // the same fault is filed once
        var sent = new List<Msg>();
        // SendFile hands the sender one ClientReport, whose Ref is the file name and whose Summary
        // carries the exception message and the context text.
        Assert.True(Diag.SendFile(file, sent.Add));
        Assert.False(Diag.SendFile(file, sent.Add));                    // and sent once
        var report = Assert.IsType<ClientReport>(Assert.Single(sent));
        Assert.Equal(file, report.Ref);
        Assert.Contains("boom", report.Summary);
        Assert.Contains("a test", report.Summary);
        Diag.Taken("../elsewhere.json");                                 // not a report's name: nothing happens
        Diag.Taken(file);
        Assert.False(File.Exists(Path.Combine(Diag.Folder, file)));
    }

    [Fact]
    public void OnlyAnUpperCaseTagIsTheSystemSpeaking()
    {
        var n = new SystemNotice();
        Assert.True(n.Take("[LEVEL UP] You are level 2."));
        Assert.False(n.Take("[Ada]: hello"));
        Assert.False(n.Take("no tag at all"));
    }

    [Fact]
    public void UninstallRemovesTheStartMenuEntryAndEndsThere()
    {
        // Other arguments must leave the entry in place; only --uninstall removes it and answers
        // true.
        StartMenu.Make();
        string entry = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".local", "share", "applications", "solreren.desktop");
        Assert.True(File.Exists(entry));
        Assert.False(StartMenu.UninstallAsked(["--server", "localhost:5080"]));
        Assert.True(File.Exists(entry));
        Assert.True(StartMenu.UninstallAsked(["--uninstall"]));
        Assert.False(File.Exists(entry));
    }
}
