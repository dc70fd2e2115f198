/*
 * Tests NotificationContentParser on its own, without a server: raw JSON and HTML strings go in,
 * and the returned NotificationContent is checked field by field. The tests pin the defaults the
 * parser fills in when a field is missing or unreadable, and how action types and links are
 * mapped. They also pin which inputs throw and which give null. xUnit builds a new instance for
 * each test, so every test gets its own parser.
 */
using GTP.Notification.Models;
using GTP.Notification.Services;
using Xunit;

namespace GTP.Tests;

public class NotificationContentParserTests
{
    private readonly NotificationContentParser _parser = new();

    [Fact]
    public void Json_FallsBackToMainMessageAndDefaults()
    {
        // The payload has no title, priority, suppression days or category, and its message is
        // under mainMessage. The second action has no label and an unknown actionType, so the
        // expected label "Link" and OpenUrl show how unknown types fall back.
        var notification = _parser.ParseJsonContent("""
            {"campaignId":"c1","mainMessage":"Hallo",
             "actions":[{"label":"Später","actionType":"remindlater"},{"url":"https://x.example","actionType":"unbekannt","isPrimary":true}],
             "metadata":{"quelle":"test"}}
            """)!;

        Assert.Equal("c1", notification.CampaignId);
        Assert.Equal("Benachrichtigung", notification.Title);
        Assert.Equal("Hallo", notification.Message);
        Assert.Equal(3, notification.Priority);
        Assert.Equal(7, notification.SuppressionDays);
        Assert.Equal("Marketing", notification.Category);
        Assert.Equal(NotificationActionType.RemindLater, notification.Actions[0].ActionType);
        // The JSON does not say that the remind-later action closes the notification, yet it is
        // expected to.
        Assert.True(notification.Actions[0].ClosesNotification);
        Assert.Equal("Link", notification.Actions[1].Label);
        Assert.Equal(NotificationActionType.OpenUrl, notification.Actions[1].ActionType);
        Assert.True(notification.Actions[1].IsPrimary);
        Assert.Equal("test", notification.Metadata["quelle"]);
    }

    [Fact]
    public void Html_ReadsMetaTagsMessageAndActionsWithLinks()
    {
        // suppression-days is not a number, so the expected 7 is the same default the JSON test
        // gets. The unknown meta name audience-note is kept in Metadata.
        var notification = _parser.ParseHtmlContent("""
            <html><head><title> Neuigkeit </title>
            <meta name="campaign-id" content="html-1"><meta name="priority" content="1">
            <meta name="suppression-days" content="viele"><meta name="audience-note" content="x"></head>
            <body><div class="notification-message">Zeile eins
               <br>
               Zeile zwei</div>
            <a class="notification-action" href="https://x.example/info" data-action-type="file">Info</a>
            <a class="notification-action">Ohne Link</a></body></html>
            """)!;

        Assert.Equal("html-1", notification.CampaignId);
        Assert.Equal("Neuigkeit", notification.Title);
        Assert.Equal(1, notification.Priority);
        Assert.Equal(7, notification.SuppressionDays);
        Assert.Equal("x", notification.Metadata["audience-note"]);
        // The title's surrounding spaces are trimmed. The br and the line breaks around it
        // collapse into one empty line between the two text lines.
        Assert.Equal("Zeile eins\n\nZeile zwei", notification.Message);
        // Only one action is expected: the anchor without href is dropped, and data-action-type
        // "file" maps to OpenFile.
        var action = Assert.Single(notification.Actions);
        Assert.Equal(NotificationActionType.OpenFile, action.ActionType);
        Assert.Equal("https://x.example/info", action.Url);
    }

    [Fact]
    public void CampaignIdFromHtml_ComesFromNameOrPropertyMetaTag()
    {
        // Either a name="campaign-id" or a property="notification-id" meta tag supplies the id.
        // HTML with neither gives null instead of throwing.
        Assert.Equal("a", _parser.ExtractCampaignIdFromHtml("<meta name=\"campaign-id\" content=\"a\">"));
        Assert.Equal("b", _parser.ExtractCampaignIdFromHtml("<meta property=\"notification-id\" content=\"b\">"));
        Assert.Null(_parser.ExtractCampaignIdFromHtml("<p>keine Kennung</p>"));
    }

    [Fact]
    public void MalformedJson_Throws_BlankGivesNull()
    {
        // Broken JSON syntax and a priority written as a word both surface as
        // InvalidOperationException. Whitespace-only input returns null.
        Assert.Throws<InvalidOperationException>(() => _parser.ParseJsonContent("{\"title\": "));
        Assert.Throws<InvalidOperationException>(() => _parser.ParseJsonContent("{\"priority\": \"hoch\"}"));
        Assert.Null(_parser.ParseJsonContent("  "));
    }
}
