using System.Text.Json;
using System.Text.RegularExpressions;
using TorbeRex.CustomerService.Mail;

namespace TorbeRex.CustomerService.Tests;

/// <summary>MailTools called as an agent calls them, with privacy off, and then on.</summary>
public class MailToolsTests
{
    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public async Task AnAgentWorksTheQueueThroughTheTools()
    {
        var (s, host) = await Mailboxes.OpenAsync();
        var tools = new MailTools(host);
        Assert.Equal(2, Json(await tools.MailQueue()).GetProperty("messages").GetArrayLength());
        var all = Json(await tools.MailQueue(filter: "all")).GetProperty("messages");
        Assert.Equal(3, all.GetArrayLength());
        var id = all[0].GetProperty("id").GetString()!;

        var read = Json(await tools.MailRead(id));
        Assert.Equal(3, read.GetProperty("messages").GetArrayLength());
        Assert.Equal("Kari Nordmann", read.GetProperty("messages")[0].GetProperty("from").GetProperty("display").GetString());
        Assert.Equal(id, s.Selected!.Summary.Id);

        await tools.MailNote(id, "Charged twice", "Two payments", "EVALUATE 'Invoices'");
        await tools.MailDraftReply(id, "The second payment is refunded.");
        Assert.Equal(("The second payment is refunded.", "agent"), (s.DraftOf(id).Text, s.DraftOf(id).By));
        Assert.Equal(["Charged twice", "Drafted the reply"], s.FindingsOf(id).Select(f => f.Title));
        Assert.Equal("EVALUATE 'Invoices'", s.FindingsOf(id)[0].Dax);

        s.SendToAgent(id, "Refund it");
        var request = Json(await tools.MailNextRequest(1));
        Assert.Equal((id, "Refund it", "Re: Invoice 2024-117"), (request.GetProperty("messageId").GetString(),
            request.GetProperty("instruction").GetString(), request.GetProperty("subject").GetString()));
        Assert.True(Json(await tools.MailNextRequest(1)).GetProperty("waiting").GetBoolean());

        Assert.Equal("Marked done.", await tools.MailMark(id, "done"));
        Assert.Equal(QueueState.Done, s.Queue.Single(m => m.Id == id).State);

        await s.DisposeAsync();
        var closed = await Assert.ThrowsAsync<InvalidOperationException>(() => tools.MailQueue());
        Assert.StartsWith("Customer Service has no open mailbox", closed.Message);
    }

    [Fact]
    public async Task WithPrivacyOnTheAgentSeesTokensAndWhatItWritesIsRestored()
    {
        var (s, host) = await Mailboxes.OpenAsync("identifiers");
        await using var _s = s;
        var tools = new MailTools(host);
        var queue = await tools.MailQueue();
        var id = s.Queue.Single(m => m.Subject == "Invoice 2024-117").Id;
        var read = await tools.MailRead(id);
        foreach (var text in new[] { queue, read })
            Assert.DoesNotContain("Kari", text);
        Assert.DoesNotContain("customer@localhost", read);
        Assert.DoesNotContain("912 34 567", read);
        Assert.Contains("\"display\":\"this mailbox\"", read);
        var person = Regex.Match(read, "<PERSON_\\d+>").Value;
        var phone = Regex.Match(read, "<PHONE_\\d+>").Value;

        await tools.MailDraftReply(id, $"Dear {person}, we will call you on {phone}.");
        Assert.Equal("Dear Kari Nordmann, we will call you on 912 34 567.", s.DraftOf(id).Text);
        await tools.MailNote(id, $"{person} was charged twice", $"Call {phone}");
        Assert.Equal("Kari Nordmann was charged twice", s.FindingsOf(id)[1].Title);
        Assert.Contains("\"subject\":\"Invoice 2024-117\"", await tools.MailQueue(filter: "all", search: person));
        Assert.Equal("Kari Nordmann", s.Search);

        // A tool's error says the mail's own words as tokens.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => tools.MailRead("customer@localhost:1x"));
        Assert.DoesNotContain("customer@localhost", e.Message);

        // A preview cut at its length loses the number it was cut into.
        var cut = await s.PreviewForAgentAsync(new string('a', 180) + " call me on 555 12");
        Assert.EndsWith("call me on …", cut);
        Assert.Equal("A short preview", await s.PreviewForAgentAsync("A short preview"));
    }

    [Fact]
    public async Task TheModelsNamesAreLearntAndItsValuesPlacedByColumn()
    {
        var (s, host) = await Mailboxes.OpenAsync("identifiers", model: true);
        await using var _s = s;
        var said = await s.ForAgentAsync("Per Olsen from Oslo wrote.");
        Assert.DoesNotContain("Per Olsen", said);
        var person = Regex.Match(said, "<PERSON_\\d+>").Value;

        var answer = await new MailTools(host).MailLookup($"EVALUATE FILTER('Customers', 'Customers'[Name] = \"{person}\")");
        Assert.Contains($"[\"{person}\",\"<EMAIL_", answer);
        Assert.DoesNotContain("41234567", answer);
        Assert.Contains("\"Oslo\"]", answer);
        Assert.Equal("41234567", s.Restore(Regex.Match(answer, "<PHONE_\\d+>").Value));
    }

    [Fact]
    public async Task APresidioThatCannotBeReachedIsSaidOnceInPlainWords()
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            var (s, _) = await Mailboxes.OpenAsync("presidio", presidio: "http://127.0.0.1:9");
            await using var _s = s;
            Assert.Equal("Call <PHONE_1>", await s.ForAgentAsync("Call 912 34 567"));
            await s.ForAgentAsync("Call again");
        }
        finally { Console.SetOut(console); }
        var said = Regex.Matches(log.ToString(), "Presidio did not answer.*").Select(m => m.Value).ToList();
        Assert.Equal("Presidio did not answer: Presidio did not answer: TorbeRex's own detection was used.", Assert.Single(said).Trim());
    }

    [Fact]
    public void ColumnsAndPresidiosFailuresAreNamed()
    {
        Assert.Equal("PHONE", CsSession.ColumnKind("Customers[Phone Number]"));
        Assert.Equal("NO_ID", CsSession.ColumnKind("'Kunder'[Fødselsnummer]"));
        Assert.Equal("PERSON", CsSession.ColumnKind("Customers[Customer name]"));
        Assert.Null(CsSession.ColumnKind("Invoices[Amount]"));
        Assert.Equal("Presidio did not answer (HTTP 503)", CsSession.PresidioReason("Presidio's analyzer at http://h:5002 answered 503 Service Unavailable"));
        Assert.Equal("Presidio did not answer (timed out)", CsSession.PresidioReason("The request timed out"));
        Assert.Equal("Presidio did not answer (no connection)", CsSession.PresidioReason(" Presidio did not answer (no connection) "));
        Assert.Equal("Presidio did not answer", CsSession.PresidioReason("Connection refused"));
    }
}
