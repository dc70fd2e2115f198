/*
 * Turns notification content into NotificationContent objects. The JSON path reads fixed property
 * names and fills defaults for absent ones. The legacy HTML path uses HtmlAgilityPack XPath
 * queries, each with a chain of fallbacks for title, message, images, actions and meta tags. Both
 * public parse methods wrap any failure in InvalidOperationException, while
 * ExtractCampaignIdFromHtml returns null instead. The class holds no state, so one instance can be
 * reused; both paths share ParseActionType to map strings to action types.
 */
using HtmlAgilityPack;
using GTP.Notification.Models;
using GTP.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GTP.Notification.Services
{
    /// <summary>
    /// Service zum Parsen und Extrahieren einheitlicher Benachrichtigungs-Inhalte
    /// </summary>
    public class NotificationContentParser
    {
        /// <summary>
        /// Parst HTML-Inhalt und extrahiert Benachrichtigungs-Daten (Legacy-Unterstützung)
        /// </summary>
        /// <param name="htmlContent">Der HTML-Inhalt als String</param>
        /// <returns>Extrahierte NotificationContent oder null bei Fehlern</returns>
        public NotificationContent? ParseHtmlContent(string htmlContent)
        {
            try
            {
                var doc = new HtmlDocument();
                // HtmlAgilityPack tolerates malformed markup, so the loading step rarely throws;
                // missing elements show up later as null nodes.
                doc.LoadHtml(htmlContent);

                // Meta tags are read first; the steps that follow set different properties, so
                // they do not overwrite each other.
                var notification = new NotificationContent();

                // Extrahiere Meta-Tags
                ExtractMetaTags(doc, notification);

                // Extrahiere Titel
                var titleNode = doc.DocumentNode.SelectSingleNode("//title") ??
                               doc.DocumentNode.SelectSingleNode("//h1") ??
                               doc.DocumentNode.SelectSingleNode("//h2");
                // Uses the first title element, else the first h1, else the first h2, else the
                // fixed default title.
                notification.Title = titleNode?.InnerText?.Trim() ?? "Benachrichtigung";

                // Extrahiere Hauptinhalt
                var mainContent = doc.DocumentNode.SelectSingleNode("//div[@class='notification-message']") ??
                                 doc.DocumentNode.SelectSingleNode("//div[@class='notification-body']") ??
                                 doc.DocumentNode.SelectSingleNode("//div[@class='message']") ??
                                 doc.DocumentNode.SelectSingleNode("//div[contains(@class, 'notification-message')]");

                // The first three selectors need the class attribute to match exactly. A div with
                // class="notification-message wide" is found only by the final contains() query.
                if (mainContent != null)
                {
                    notification.Message = FormatHtmlToText(mainContent.InnerText);
                }
                else
                {
                    // Fallback: Extrahiere Text aus Body
                    var bodyContent = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
                    // Without a matching div, the text of the body is used, or of the whole
                    // document when there is no body.
                    notification.Message = FormatHtmlToText(bodyContent.InnerText);
                }

                // Extrahiere das gesamte HTML für die WebView
                var bodyNode = doc.DocumentNode.SelectSingleNode("//body");
                // Without a body element, the complete input string is kept as the HTML.
                notification.HtmlContent = bodyNode?.InnerHtml ?? htmlContent;

                // Extrahiere Hintergrundbild und Icon
                ExtractImages(doc, notification);

                // Extrahiere Aktionen
                ExtractActions(doc, notification);

                return notification;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Fehler beim Parsen des HTML-Inhalts: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Parst JSON-Inhalt und erstellt eine NotificationContent
        /// </summary>
        /// <param name="jsonContent">JSON-Content als String</param>
        /// <returns>NotificationContent oder null bei Fehlern</returns>
        public NotificationContent? ParseJsonContent(string jsonContent)
        {
            try
            {
                // This is the only null return; any other input gives a notification or an
                // exception.
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    return null;
                }

                // A top-level JSON array or primitive fails here and is rethrown below.
                JObject json = JObject.Parse(jsonContent);
                NotificationContent notification = new NotificationContent();

                notification.CampaignId = json["campaignId"]?.ToString();
                notification.Title = json["title"]?.ToString() ?? "Benachrichtigung";
                notification.Subtitle = json["subtitle"]?.ToString();
                notification.Badge = json["badge"]?.ToString();
                notification.Icon = json["icon"]?.ToString();
                // A property present with a JSON null gives "" from ToString rather than null, so
                // "message": null does not fall back to mainMessage.
                notification.Message = json["message"]?.ToString() ?? json["mainMessage"]?.ToString() ?? "";
                notification.BottomMessage = json["bottomMessage"]?.ToString();
                notification.Footer = json["footer"]?.ToString();
                notification.HtmlContent = json["htmlContent"]?.ToString();
                notification.BackgroundImageUrl = json["backgroundImageUrl"]?.ToString();
                notification.IconUrl = json["iconUrl"]?.ToString();
                // Absent keys give priority 3 and 7 suppression days. A numeric string such as "2"
                // converts, but a value such as "high" throws and fails the whole parse.
                notification.Priority = json["priority"]?.ToObject<int>() ?? 3;
                notification.SuppressionDays = json["suppressionDays"]?.ToObject<int>() ?? 7;
                notification.Category = json["category"]?.ToString() ?? "Marketing";
                notification.TargetAudience = json["targetAudience"]?.ToString();

                JToken? highlightToken = json["highlight"];
                // The highlight is built only when the key exists, otherwise it is left unset.
                if (highlightToken != null)
                {
                    notification.Highlight = new NotificationHighlight
                    {
                        Icon = highlightToken["icon"]?.ToString(),
                        Title = highlightToken["title"]?.ToString(),
                        Description = highlightToken["description"]?.ToString()
                    };
                }

                // A non-array value is ignored. Each item must be an object, because indexing a
                // primitive item throws and fails the whole parse.
                var statsArray = json["stats"] as JArray;
                if (statsArray != null)
                {
                    foreach (var statToken in statsArray)
                    {
                        var stat = new NotificationStat
                        {
                            Number = statToken["number"]?.ToString(),
                            Label = statToken["label"]?.ToString()
                        };
                        notification.Stats.Add(stat);
                    }
                }

                var featuresArray = json["features"] as JArray;
                if (featuresArray != null)
                {
                    foreach (var featureToken in featuresArray)
                    {
                        var feature = new NotificationFeature
                        {
                            Icon = featureToken["icon"]?.ToString(),
                            Title = featureToken["title"]?.ToString(),
                            Description = featureToken["description"]?.ToString()
                        };
                        notification.Features.Add(feature);
                    }
                }

                var actionsArray = json["actions"] as JArray;
                if (actionsArray != null)
                {
                    foreach (var actionToken in actionsArray)
                    {
                        // Defaults are the label "Link", closing true and primary false. Unlike
                        // the HTML path, actions without a URL are kept.
                        var action = new NotificationAction
                        {
                            Label = actionToken["label"]?.ToString() ?? "Link",
                            Url = actionToken["url"]?.ToString(),
                            ActionType = ParseActionType(actionToken["actionType"]?.ToString()),
                            ClosesNotification = actionToken["closesNotification"]?.ToObject<bool>() ?? true,
                            IsPrimary = actionToken["isPrimary"]?.ToObject<bool>() ?? false
                        };
                        notification.Actions.Add(action);
                    }
                }

                JToken? metadataToken = json["metadata"];
                if (metadataToken != null)
                {
                    foreach (JProperty property in metadataToken.Children<JProperty>())
                    {
                        // Each value is stored as text, so nested objects become JSON strings; a
                        // repeated key overwrites the earlier value.
                        notification.Metadata[property.Name] = property.Value?.ToString();
                    }
                }

                return notification;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Fehler beim Parsen des JSON-Inhalts: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Extrahiert die Kampagnen-ID aus HTML-Inhalt (für Dedupliktion)
        /// </summary>
        public string? ExtractCampaignIdFromHtml(string htmlContent)
        {
            try
            {
                var doc = new HtmlDocument();
                doc.LoadHtml(htmlContent);

                // Suche nach Kampagnen-ID in Meta-Tags
                var campaignIdMeta = doc.DocumentNode.SelectSingleNode("//meta[@name='campaign-id']") ??
                                   doc.DocumentNode.SelectSingleNode("//meta[@name='notification-id']") ??
                                   doc.DocumentNode.SelectSingleNode("//meta[@property='campaign-id']") ??
                                   doc.DocumentNode.SelectSingleNode("//meta[@property='notification-id']");

                // Searches name before property and campaign-id before notification-id, with
                // case-sensitive attribute values. Any error gives null.
                return campaignIdMeta?.GetAttributeValue("content", null);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Extrahiert Meta-Tags aus HTML-Dokument
        /// </summary>
        private void ExtractMetaTags(HtmlDocument doc, NotificationContent content)
        {
            // Selects every meta element with a name or property attribute; name wins when both
            // exist. Elements without content, such as a charset meta, are skipped.
            var metaTags = doc.DocumentNode.SelectNodes("//meta[@name or @property]");
            if (metaTags != null)
            {
                foreach (var meta in metaTags)
                {
                    var name = meta.GetAttributeValue("name", null) ?? meta.GetAttributeValue("property", null);
                    var content_value = meta.GetAttributeValue("content", null);

                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(content_value))
                    {
                        // Names are compared in lowercase. Because campaign-id and notification-id
                        // both set CampaignId, the later tag in document order wins.
                        switch (name.ToLower())
                        {
                            case "campaign-id":
                            case "notification-id":
                                content.CampaignId = content_value;
                                break;
                            case "priority":
                                // A non-numeric value leaves the current priority unchanged;
                                // suppression-days is handled the same way below.
                                if (int.TryParse(content_value, out int priority))
                                    content.Priority = priority;
                                break;
                            case "suppression-days":
                                if (int.TryParse(content_value, out int days))
                                    content.SuppressionDays = days;
                                break;
                            case "category":
                                content.Category = content_value;
                                break;
                            case "target-audience":
                                content.TargetAudience = content_value;
                                break;
                            default:
                                // Unrecognized tags go to Metadata under their original spelling;
                                // for example name="Author" becomes the key "Author".
                                content.Metadata[name] = content_value;
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extrahiert Bilder aus dem HTML-Dokument
        /// </summary>
        private void ExtractImages(HtmlDocument doc, NotificationContent content)
        {
            // Takes an img with exactly the background class, else the first img inside the header
            // div.
            var bgImage = doc.DocumentNode.SelectSingleNode("//img[@class='notification-background']") ??
                         doc.DocumentNode.SelectSingleNode("//div[@class='notification-header']//img[1]");
            content.BackgroundImageUrl = bgImage?.GetAttributeValue("src", null);

            var iconImage = doc.DocumentNode.SelectSingleNode("//img[@class='notification-icon']") ??
                           doc.DocumentNode.SelectSingleNode("//link[@rel='icon']");
            // A matched img supplies src; a link rel="icon" has no src, so its href is used.
            content.IconUrl = iconImage?.GetAttributeValue("src", null) ?? iconImage?.GetAttributeValue("href", null);
        }

        /// <summary>
        /// Extrahiert Aktions-Buttons aus dem HTML-Dokument
        /// </summary>
        private void ExtractActions(HtmlDocument doc, NotificationContent content)
        {
            // The first selector that finds any link wins, and the results are not combined; one a
            // with class exactly notification-action hides all other buttons.
            var actionButtons = doc.DocumentNode.SelectNodes("//a[@class='notification-action']") ??
                               doc.DocumentNode.SelectNodes("//div[@class='notification-actions']//a") ??
                               doc.DocumentNode.SelectNodes("//a[contains(@class, 'button')]");

            if (actionButtons != null)
            {
                foreach (var button in actionButtons)
                {
                    // closesNotification is true unless the attribute is present with a value
                    // other than "true" in any case: "TRUE" gives true, "yes" gives false.
                    // IsPrimary is a substring test, so "not-primary" counts as primary.
                    var action = new NotificationAction
                    {
                        Label = button.InnerText?.Trim() ?? "Link",
                        Url = button.GetAttributeValue("href", null),
                        ActionType = ParseActionType(button.GetAttributeValue("data-action-type", "openurl")),
                        ClosesNotification = button.GetAttributeValue("data-closes-notification", "true").ToLower() == "true",
                        IsPrimary = button.GetAttributeValue("class", "").Contains("primary")
                    };

                    // Links without an href are dropped.
                    if (!string.IsNullOrEmpty(action.Url))
                    {
                        content.Actions.Add(action);
                    }
                }
            }
        }

        /// <summary>
        /// Parst den ActionType aus einem String
        /// </summary>
        private NotificationActionType ParseActionType(string? actionTypeString)
        {
            // A missing value and any unknown value both map to OpenUrl. The match ignores case,
            // so "RemindLater" maps to RemindLater.
            if (string.IsNullOrEmpty(actionTypeString))
                return NotificationActionType.OpenUrl;

            return actionTypeString.ToLower() switch
            {
                "openurl" or "url" => NotificationActionType.OpenUrl,
                "openfile" or "file" => NotificationActionType.OpenFile,
                "close" => NotificationActionType.Close,
                "later" or "remindlater" => NotificationActionType.RemindLater,
                _ => NotificationActionType.OpenUrl
            };
        }

        /// <summary>
        /// Formatiert HTML-Text zu sauberem Text
        /// </summary>
        private string FormatHtmlToText(string htmlText)
        {
            if (string.IsNullOrEmpty(htmlText))
                return "";

            // "  Hallo \r\n\r\n Welt " becomes "Hallo \n\n Welt" after normalizing and trimming.
            // The split gives "Hallo", "" and "Welt", the blank line is dropped, and the result is
            // "Hallo\n\nWelt".
            var text = htmlText.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            var lines = text.Split('\n')
                           .Select(line => line.Trim())
                           .Where(line => !string.IsNullOrEmpty(line))
                           .ToArray();

            return string.Join("\n\n", lines);
        }
    }
}
